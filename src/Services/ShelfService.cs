/*
 * Holds the files and folders placed on the shelf, at most twelve, each path once. Items are added
 * from drops and the file dialog; removing one or clearing all first marks the items as leaving and
 * waits for the page's exit motion (when a presenter is registered) before they leave the list.
 * Every change raises Changed so the view model can refresh the count, the status line and the
 * clearing state. It runs on the UI thread, because Items is bound to the page's ItemsControl.
 */
using System.Collections.ObjectModel;
using System.IO;
using Meldevio.Models;

namespace Meldevio.Services;

public sealed class ShelfService : IDisposable
{
    private const int Capacity = 12;
    /// <summary>
    /// Passed to every exit motion; Dispose cancels it so pending removals finish at once.
    /// </summary>
    private readonly CancellationTokenSource _motion = new();
    private bool _disposed;

    public ObservableCollection<ShelfItem> Items { get; } = new();
    public bool IsClearing { get; private set; }
    public IShelfMotionPresenter? MotionPresenter { get; set; }
    public event Action? Changed;

    /// <summary>
    /// The line under the item count: a hint for the empty shelf, the limit once it is full, and
    /// what happens while the cards leave.
    /// </summary>
    public string StatusText =>
        IsClearing ? "Mengosongkan shelf..."
        : Items.Count == 0 ? "Seret file ke notch atau klik untuk memilih."
        : Items.Count >= Capacity ? $"Shelf penuh, maksimal {Capacity} item."
        : "Klik untuk membuka, seret keluar ke aplikasi lain.";

    /// <summary>
    /// Paths are made full and compared ignoring case, as Windows does, so the same file dropped
    /// twice in another spelling is still refused. Missing or malformed paths are skipped, and
    /// adding stops at the limit; the return value is what the caller reports to the user.
    /// </summary>
    public int AddMany(IEnumerable<string> paths)
    {
        var added = 0;
        foreach (var raw in paths)
        {
            if (Items.Count >= Capacity) break;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string path;
            try { path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw)); }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            var isDirectory = Directory.Exists(path);
            if (!isDirectory && !File.Exists(path)) continue;
            if (Items.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            Items.Add(new ShelfItem(path, isDirectory));
            added++;
        }
        if (added > 0) Changed?.Invoke();
        return added;
    }

    /// <summary>
    /// An item that is already leaving (removed or cleared) is left to that removal, so a second
    /// click or a remove during a clear does nothing.
    /// </summary>
    public async Task RemoveAsync(ShelfItem item)
    {
        if (_disposed || item.IsRemoving || !Items.Contains(item)) return;
        item.IsRemoving = true;
        try
        {
            if (MotionPresenter is { } presenter)
                await presenter.RemoveAsync(new[] { item }, stagger: false, _motion.Token);
        }
        finally
        {
            if (Items.Remove(item)) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Only the items present when clearing starts leave: one already being removed finishes its
    /// own removal, and a file dropped while the cards leave stays on the shelf.
    /// </summary>
    public async Task ClearAsync()
    {
        if (_disposed || IsClearing || Items.Count == 0) return;
        var leaving = Items.Where(item => !item.IsRemoving).ToList();
        foreach (var item in leaving) item.IsRemoving = true;
        IsClearing = true;
        Changed?.Invoke();
        try
        {
            if (MotionPresenter is { } presenter && leaving.Count > 0)
                await presenter.RemoveAsync(leaving, stagger: true, _motion.Token);
        }
        finally
        {
            foreach (var item in leaving) Items.Remove(item);
            IsClearing = false;
            Changed?.Invoke();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _motion.Cancel();
        _motion.Dispose();
    }
}
