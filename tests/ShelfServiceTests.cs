/*
 * Exercises ShelfService: adding real paths with duplicate, missing-path and twelve-item limits,
 * and removing or clearing items through an optional motion presenter that runs before items leave
 * the list. Each test works in its own temp folder and counts Changed events through the
 * subscription made in the constructor. RecordingPresenter logs each motion as "count stagger". If
 * Hold is set, it keeps that motion pending until the hold is released or the token is cancelled.
 */
using System.IO;
using Meldevio.Models;
using Meldevio.Services;
using Xunit;

namespace Meldevio.Tests;

public sealed class ShelfServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("nilo-shelf-").FullName;
    private readonly ShelfService _shelf = new();
    private int _changed;

    public ShelfServiceTests() => _shelf.Changed += () => _changed++;

    public void Dispose()
    {
        // The shelf is disposed before its files are deleted.
        _shelf.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Writes count files named file0.txt upward and returns their full paths.
    /// </summary>
    private string[] Files(int count) => Enumerable.Range(0, count).Select(i =>
    {
        var path = Path.Combine(_folder, $"file{i}.txt");
        File.WriteAllText(path, "x");
        return path;
    }).ToArray();

    [Fact]
    public void AddManyTakesExistingPathsOnceUpToTwelve()
    {
        var files = Files(14);
        // The missing file is skipped, and the return value counts only what was added: 2.
        Assert.Equal(2, _shelf.AddMany(new[] { files[0], Path.Combine(_folder, "missing.txt"), files[1] }));
        Assert.Equal(1, _changed);
        Assert.Equal(files[..2], _shelf.Items.Select(item => item.Path));

        // The same path in another spelling or case is a duplicate (the upper-case file exists
        // here too, for case-sensitive file systems); a folder is accepted.
        File.WriteAllText(Path.Combine(_folder, "FILE0.TXT"), "x");
        Assert.Equal(0, _shelf.AddMany(new[] { Path.Combine(_folder, ".", "FILE0.TXT"), files[1] }));
        // A trailing separator is dropped, so the stored path equals _folder exactly.
        Assert.Equal(1, _shelf.AddMany(new[] { _folder + Path.DirectorySeparatorChar }));
        Assert.True(_shelf.Items[2].IsDirectory);
        Assert.Equal(_folder, _shelf.Items[2].Path);

        // 2 files and 1 folder are already in, so only 9 of the 12 offered paths fit.
        Assert.Equal(9, _shelf.AddMany(files[2..]));
        Assert.Equal(12, _shelf.Items.Count);
        // The shelf is full, so even a new file is refused.
        Assert.Equal(0, _shelf.AddMany(new[] { files[13] }));
        // Three calls added something (2, 1 and 9 items) and the two calls that added nothing
        // raised no Changed, giving 3.
        Assert.Equal(3, _changed);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RemoveAndClearEmptyTheShelfAfterTheExitMotion(bool withPresenter)
    {
        var presenter = new RecordingPresenter();
        if (withPresenter) _shelf.MotionPresenter = presenter;
        _shelf.AddMany(Files(3));
        var first = _shelf.Items[0];

        await _shelf.RemoveAsync(first);
        Assert.DoesNotContain(first, _shelf.Items);
        Assert.Equal(2, _changed);
        // Removing an item that is already gone raises no Changed.
        await _shelf.RemoveAsync(first);
        Assert.Equal(2, _changed);

        var clearing = new List<bool>();
        _shelf.Changed += () => clearing.Add(_shelf.IsClearing);
        await _shelf.ClearAsync();
        Assert.Empty(_shelf.Items);
        // ClearAsync raises Changed twice: once while IsClearing is set, then again after it ends.
        Assert.Equal(new[] { true, false }, clearing);
        // The single removal is unstaggered; the clear moves the remaining two items together,
        // staggered. Without a presenter, nothing is recorded.
        Assert.Equal(withPresenter ? new[] { "1 False", "2 True" } : Array.Empty<string>(), presenter.Calls);
    }

    [Fact]
    public async Task ClearDuringARemovalLeavesThatItemToTheRemoval()
    {
        // The hold keeps the first removal's motion pending.
        var presenter = new RecordingPresenter { Hold = new TaskCompletionSource() };
        _shelf.MotionPresenter = presenter;
        _shelf.AddMany(Files(3));
        // Deliberately not awaited, so the removal stays in flight while the clear runs.
        var removing = _shelf.RemoveAsync(_shelf.Items[0]);

        // The clear's own motion completes at once.
        presenter.Hold = null;
        await _shelf.ClearAsync();
        Assert.Equal(new[] { "1 False", "2 True" }, presenter.Calls);
        // The clear handled only the two items not already being removed; the first stays until
        // its removal finishes.
        Assert.Single(_shelf.Items);

        // Dispose cancels the token handed to the pending motion.
        _shelf.Dispose();
        // Cancellation released the held motion, so the removal finished and took out the last
        // item.
        await removing;
        Assert.Empty(_shelf.Items);
    }

    private sealed class RecordingPresenter : IShelfMotionPresenter
    {
        public List<string> Calls { get; } = new();
        public TaskCompletionSource? Hold { get; set; }

        public Task RemoveAsync(IReadOnlyList<ShelfItem> items, bool stagger, CancellationToken token)
        {
            // Items must already be marked IsRemoving when their motion is requested.
            Assert.All(items, item => Assert.True(item.IsRemoving));
            Calls.Add($"{items.Count} {stagger}");
            if (Hold is not { } hold) return Task.CompletedTask;
            // Cancelling the token releases the hold, which is how Dispose unblocks a pending
            // removal.
            token.Register(() => hold.TrySetResult());
            return hold.Task;
        }
    }
}
