/*
 * Builds a search-and-pin window in code: it loads the installed-app list through LauncherService,
 * filters it as the user types, and opens or pins the selected entry. Loading is asynchronous and
 * guarded by _loading, so only one load runs at a time and filtering waits for it. _closed stops
 * late results from touching a closed window. Pin and recent-app lists live in
 * SettingsStore.Current and are matched by Target. On load and on DPI changes, the window is sized
 * and placed inside the chosen monitor's work area near the dock.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Meldevio.Models;
using Meldevio.Services;

namespace Meldevio.Views;

/// <summary>Panel pencarian dan pin aplikasi Meldevio Dock.</summary>
public sealed class DockLauncherWindow : Window
{
    private readonly SettingsStore _settings;
    private readonly LauncherService _launcher;
    /// <summary>
    /// The window never starts an app itself; opening is delegated to this callback.
    /// </summary>
    private readonly Func<LauncherEntry, bool> _launch;
    private readonly TextBox _search = new() { FontSize = 15, Padding = new Thickness(12, 9, 12, 9) };
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), DisplayMemberPath = nameof(LauncherEntry.Name), MinHeight = 240, MaxHeight = 320, FontSize = 14 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
    private readonly Button _pin = new() { Content = "Sematkan", Margin = new Thickness(8, 0, 0, 0) };
    private readonly Button _open = new() { Content = "Buka" };
    /// <summary>
    /// Stays empty until a load succeeds, and a failed reload keeps the previous list.
    /// </summary>
    private IReadOnlyList<LauncherEntry> _entries = [];
    private bool _closed;
    private bool _loading;

    public DockLauncherWindow(SettingsStore settings, LauncherService launcher, Func<LauncherEntry, bool> launch)
    {
        _settings = settings;
        _launcher = launcher;
        _launch = launch;
        Title = "Aplikasi — NILO";
        Width = 480; SizeToContent = SizeToContent.Height; MaxHeight = 640;
        WindowStyle = WindowStyle.ToolWindow; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Background = (Brush)FindResource("SurfaceBrush"); Foreground = (Brush)FindResource("InkBrush");

        var root = new StackPanel { Margin = new Thickness(22) }; Content = root;
        root.Children.Add(new TextBlock { Text = "APLIKASI", FontSize = 11, Foreground = (Brush)FindResource("AccentBrush"), Margin = new Thickness(0, 0, 0, 14) });
        root.Children.Add(new TextBlock { Text = "Cari aplikasi terpasang", Margin = new Thickness(0, 0, 0, 6) });
        _search.Background = (Brush)FindResource("ElevatedSurfaceBrush"); _search.Foreground = Foreground; _search.BorderBrush = (Brush)FindResource("LineBrush");
        root.Children.Add(_search);
        _list.Background = Background; _list.Foreground = Foreground; _list.Margin = new Thickness(0, 12, 0, 0);
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled); VirtualizingPanel.SetIsVirtualizing(_list, true);
        root.Children.Add(_list);
        _status.Foreground = (Brush)FindResource("MistBrush"); root.Children.Add(_status);
        var actions = new DockPanel(); root.Children.Add(actions);
        foreach (var button in new[] { _pin, _open }) { button.Style = (Style)FindResource("PrimaryButton"); button.MinWidth = 94; button.Height = 34; DockPanel.SetDock(button, Dock.Right); actions.Children.Add(button); }
        var refresh = new Button { Content = "Muat ulang", Style = (Style)FindResource("IconButton"), Padding = new Thickness(6), HorizontalAlignment = HorizontalAlignment.Left };
        refresh.Click += async (_, _) => await LoadAsync(true); actions.Children.Add(refresh);

        _search.TextChanged += (_, _) => Filter();
        _list.SelectionChanged += (_, _) => SelectionChanged();
        // Double-clicks whose source is the ScrollViewer itself are ignored, so clicking empty
        // list space doesn't reopen the previously selected entry.
        _list.MouseDoubleClick += (_, e) => { if (e.OriginalSource is not ScrollViewer) OpenSelected(); };
        _open.Click += (_, _) => OpenSelected(); _pin.Click += (_, _) => PinSelected();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.Enter) { OpenSelected(); e.Handled = true; }
            else if (e.Key == Key.Down && _search.IsKeyboardFocusWithin && _list.Items.Count > 0) { _list.SelectedIndex = 0; _list.Focus(); e.Handled = true; }
        };
        // The window is placed before loading starts, so it is positioned even while the app list
        // is still being read.
        Loaded += async (_, _) => { ClampToWorkArea(); _search.Focus(); await LoadAsync(false); };
        // Only the window's own DpiChanged is handled, not ones routed from children. The clamp is
        // deferred through the dispatcher rather than run inside the event.
        DpiChanged += (_, e) => { if (ReferenceEquals(e.OriginalSource, this) && !_closed) Dispatcher.BeginInvoke(() => ClampToWorkArea()); };
        Closed += (_, _) => _closed = true;
    }

    /// <summary>Menjaga panel utuh di layar dengan skala Windows/Per Monitor V2.</summary>
    private void ClampToWorkArea()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var bounds = Interop.WindowStyler.ResolveScreen(_settings.Current.MonitorDeviceName).WorkingArea;
        // A failed or sub-96 DPI reading gives a scale of 1. At 144 DPI the scale is 1.5.
        var scale = Math.Max(96, Meldevio.Interop.NativeMethods.GetDpiForWindow(hwnd)) / 96.0;
        // The work area is divided by scale to compare it with WPF units. At a scale of 1.5 on a
        // 1920-wide area, the width is min(480, 1280 − 24) = 480.
        Width = Math.Min(480, bounds.Width / scale - 24); MaxHeight = bounds.Height / scale - 24;
        UpdateLayout();
        // Centres horizontally: (1920 − 480 × 1.5) / 2 = 600 px from the area's left edge.
        var left = bounds.Left + (bounds.Width - ActualWidth * scale) / 2;
        var top = _settings.Current.DockPosition == "Bottom"
            ? bounds.Bottom - ActualHeight * scale - _settings.Current.DockSize * scale - 30 * scale
            : bounds.Top + 112 * scale;
        // The Math.Max keeps the upper bound at least the lower one, so Clamp cannot throw when
        // the window is taller than the area; the window then sticks to the top margin.
        top = Math.Clamp(top, bounds.Top + 12 * scale, Math.Max(bounds.Top + 12 * scale, bounds.Bottom - ActualHeight * scale - 12 * scale));
        Meldevio.Interop.NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, (int)left, (int)top, 0, 0, Meldevio.Interop.NativeMethods.SwpNoSize | Meldevio.Interop.NativeMethods.SwpNoZOrder | Meldevio.Interop.NativeMethods.SwpNoActivate);
    }

    private async Task LoadAsync(bool refresh)
    {
        // A second refresh while a load is running is dropped, not queued.
        if (_loading) return;
        _loading = true;
        _status.Text = "Membaca aplikasi dari Windows…";
        // WaitAsync turns a load slower than 25 seconds into an exception, which the catch
        // reports. _closed is checked after the await because the window may have closed
        // meanwhile.
        try { var entries = await _launcher.GetApplicationsAsync(refresh).WaitAsync(TimeSpan.FromSeconds(25)); if (_closed) return; _entries = entries; }
        catch { if (!_closed) _status.Text = "Daftar aplikasi belum dapat dibaca. Pilih Muat ulang untuk mencoba lagi."; return; }
        finally { _loading = false; }
        // This runs after finally has cleared _loading, because Filter does nothing while _loading
        // is set. Text typed during the load is applied here.
        if (!_closed) Filter();
    }

    private void Filter()
    {
        if (_loading || _closed) return;
        var query = _search.Text.Trim();
        var recent = _settings.Current.DockRecentApps;
        // Recent apps sort first only when the query is empty. Within each group, entries are
        // ordered by name ignoring case.
        var filtered = _entries.Where(e => e.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(e => query.Length == 0 && recent.Contains(e.Target) ? 0 : 1)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Replacing ItemsSource clears the selection, and the SelectionChanged call below then
        // disables both buttons.
        _list.ItemsSource = filtered;
        _status.Text = filtered.Length == 0 ? query.Length == 0 ? "Tidak ada aplikasi yang dapat dibaca dari Start Menu Windows." : "Tidak ada aplikasi yang cocok." : $"{filtered.Length} aplikasi{(query.Length == 0 && recent.Count > 0 ? " · aplikasi yang dibuka dari NILO ditampilkan dahulu" : "")}";
        SelectionChanged();
    }

    private void SelectionChanged()
    {
        var entry = _list.SelectedItem as LauncherEntry;
        _open.IsEnabled = _pin.IsEnabled = entry is not null;
        // The pin label is chosen by comparing Target, not by object identity.
        _pin.Content = entry is not null && _settings.Current.DockPinnedApps.Any(a => a.Target == entry.Target) ? "Lepas sematan" : "Sematkan";
    }

    private void OpenSelected() { if (_list.SelectedItem is LauncherEntry entry) _launch(entry); }

    private void PinSelected()
    {
        if (_list.SelectedItem is not LauncherEntry entry) return;
        var pinned = _settings.Current.DockPinnedApps;
        // RemoveAll drops every pinned entry with this Target, including duplicates.
        if (pinned.Any(a => a.Target == entry.Target)) pinned.RemoveAll(a => a.Target == entry.Target);
        else if (pinned.Count < 24) pinned.Add(entry);
        else { _status.Text = "Maksimal 24 aplikasi disematkan. Lepaskan satu sematan terlebih dahulu."; return; }
        // Nothing is saved when the 24-app limit blocks the pin. The label refresh afterwards
        // flips it to match the new state.
        _settings.Save(); SelectionChanged();
    }
}
