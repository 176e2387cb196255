/*
 * The NILO Dock: a borderless, topmost, non-activating bar built in code that runs beside the
 * Windows taskbar. From left to right it holds the launcher button (a plain fox-head shape, as no
 * icon art exists), the pinned apps, the running app windows and a clock; its context menu opens
 * the desktop settings. The bar is rebuilt when a setting it shows changes and closed when the
 * dock is turned off. It is centred just above the taskbar in the chosen monitor's work area, or
 * under the notch when placed at the top, following the notch's height. With auto-hide it stays
 * hidden until the cursor rests at the work-area edge under it and hides again shortly after the
 * cursor leaves. While shown, a one-second timer updates the clock, the running windows and the
 * placement. Pins, their order and the recent apps live in SettingsStore.Current.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Meldevio.Infrastructure;
using Meldevio.Interop;
using Meldevio.Interop.CoreAudio;
using Meldevio.Models;
using Meldevio.Views;

namespace Meldevio.Services;

public sealed class DockService : IDisposable
{
    /// <summary>
    /// A private drag format, so only the dock's own pins can be dropped onto a pin.
    /// </summary>
    private const string PinFormat = "NILO.DockPin";
    private const int RecentLimit = 12;
    /// <summary>
    /// DIPs between the bar and the taskbar or the notch, and the depth of the edge strip that
    /// reveals a hidden bar.
    /// </summary>
    private const double Gap = 8, EdgeStrip = 6;
    private static readonly TimeSpan RevealDwell = TimeSpan.FromMilliseconds(300), HideDelay = TimeSpan.FromMilliseconds(800);

    private readonly SettingsStore _settings;
    private readonly Action _openDesktopSettings;
    private readonly AudioService _audio;
    private readonly MainWindow _window;
    private readonly LauncherService _launcher = new();
    private readonly DispatcherTimer _refresh = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// A hidden window gets no mouse events, so auto-hide polls the cursor.
    /// </summary>
    private readonly DispatcherTimer _edge = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Window icons by handle, kept while the window stays in the list, so a refresh asks no
    /// window twice and equal windows compare equal.
    /// </summary>
    private readonly Dictionary<nint, ImageSource> _icons = new();
    private ImageSource? _genericIcon;
    private Window? _bar;
    private StackPanel? _runningRow;
    private TextBlock? _clock;
    private IReadOnlyList<RunningAppWindow> _running = [];
    private DockLauncherWindow? _launcherWindow;
    private DockUtilitiesWindow? _utilities;
    /// <summary>
    /// The dock settings the current bar was built from; see Apply.
    /// </summary>
    private string? _layout;
    /// <summary>
    /// The bar's last placement in device pixels; auto-hide uses its span while the bar is hidden.
    /// </summary>
    private NativeMethods.Rect _placed;
    private DateTime? _restSince, _leftSince;
    private bool _menuOpen, _dragging, _disposed;

    public DockService(SettingsStore settings, Action openDesktopSettings, AudioService audio, MainWindow window)
    {
        _settings = settings; _openDesktopSettings = openDesktopSettings; _audio = audio; _window = window;
        _refresh.Tick += RefreshTick; _edge.Tick += WatchEdge;
        _settings.Changed += Apply; _window.SurfaceHeightChanged += SurfaceHeightChanged;
        Apply();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _settings.Changed -= Apply; _window.SurfaceHeightChanged -= SurfaceHeightChanged;
        _refresh.Tick -= RefreshTick; _edge.Tick -= WatchEdge;
        CloseAll();
    }

    /// <summary>
    /// Changed follows every save in the program, so the bar is rebuilt only when something it
    /// shows differs; saving the recent apps after a launch leaves it alone. A new bar with
    /// auto-hide waits for the edge, while a bar already shown stays until the cursor leaves it.
    /// </summary>
    private void Apply()
    {
        if (_disposed) return;
        var s = _settings.Current;
        if (!s.DockEnabled) { CloseAll(); return; }
        var layout = string.Join("|", s.DockAutoHide, s.DockPosition, s.DockSize, s.DockShowRunningApps, s.DockShowPinnedApps, s.DockShowClock, s.MonitorDeviceName, string.Join("|", s.DockPinnedApps));
        if (_bar is not null && layout == _layout) return;
        _layout = layout;
        _bar ??= CreateBar();
        Build();
        Place();
        _edge.IsEnabled = s.DockAutoHide;
        if (!s.DockAutoHide || _bar.IsVisible) Reveal();
    }

    /// <summary>
    /// Closes the bar and the windows opened from it, when the dock is turned off and on Dispose.
    /// </summary>
    private void CloseAll()
    {
        _refresh.Stop(); _edge.Stop();
        _launcherWindow?.Close(); _utilities?.Close(); _bar?.Close();
        _bar = null; _runningRow = null; _clock = null; _layout = null; _running = []; _icons.Clear();
        _menuOpen = _dragging = false; _restSince = _leftSince = null;
    }

    private Window CreateBar()
    {
        var bar = new Window { Title = "NILO Dock", WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight };
        // A no-activate tool window: clicks leave the app the user was in in the foreground, so
        // IsActive keeps marking that app.
        bar.SourceInitialized += (_, _) => WindowStyler.MakeOverlay(new WindowInteropHelper(bar).Handle);
        // New content or a new DPI resizes the bar; it is centred again once layout has settled.
        bar.SizeChanged += (_, _) => bar.Dispatcher.BeginInvoke(Place);
        // With a handle before the first Show, a bar that starts hidden is still placed, which
        // gives auto-hide its span.
        new WindowInteropHelper(bar).EnsureHandle();
        return bar;
    }

    private void Build()
    {
        var s = _settings.Current;
        double itemSize = s.DockSize - 10;
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(ItemButton(FoxIcon(itemSize * 0.6), "Cari dan sematkan aplikasi", itemSize, OpenLauncher));
        if (s.DockShowPinnedApps)
            foreach (var entry in s.DockPinnedApps.Where(entry => entry.IsValid)) row.Children.Add(PinButton(entry, itemSize));
        _running = [];
        _runningRow = s.DockShowRunningApps ? new StackPanel { Orientation = Orientation.Horizontal } : null;
        if (_runningRow is not null) row.Children.Add(_runningRow);
        _clock = null;
        if (s.DockShowClock)
        {
            _clock = new TextBlock { FontSize = Math.Max(11, s.DockSize * 0.28), VerticalAlignment = VerticalAlignment.Center, Foreground = Resource<Brush>("InkBrush") };
            var clockButton = ItemButton(_clock, "Kalender & pengaturan cepat", itemSize, OpenUtilities);
            clockButton.Width = double.NaN; clockButton.Padding = new Thickness(10, 0, 10, 0);
            row.Children.Add(Separator(itemSize)); row.Children.Add(clockButton); UpdateClock();
        }
        _bar!.Content = new Border { Height = s.DockSize, Padding = new Thickness(5, 0, 5, 0), CornerRadius = new CornerRadius(s.DockSize * 0.3), Background = Resource<Brush>("SurfaceBrush"), BorderBrush = Resource<Brush>("LineBrush"), BorderThickness = new Thickness(1), Child = row, ContextMenu = Menu(("Pengaturan Dock…", true, _openDesktopSettings)) };
    }

    /// <summary>
    /// Click starts the app; dragging it onto another pin moves it to that pin's place; the right
    /// button offers the same moves one step at a time and unpinning.
    /// </summary>
    private Button PinButton(LauncherEntry entry, double size)
    {
        var pinned = _settings.Current.DockPinnedApps;
        int index = pinned.FindIndex(a => a.Target == entry.Target);
        var button = ItemButton(PinIcon(entry, size * 0.7), entry.Name, size, () => Launch(entry));
        button.ContextMenu = Menu(
            ("Geser ke kiri", index > 0, () => MovePin(entry.Target, index - 1)),
            ("Geser ke kanan", index < pinned.Count - 1, () => MovePin(entry.Target, index + 1)),
            ("Lepas sematan", true, () => { pinned.RemoveAll(a => a.Target == entry.Target); _settings.Save(); }));
        Point? pressed = null;
        button.PreviewMouseLeftButtonDown += (_, e) => pressed = e.GetPosition(button);
        button.PreviewMouseMove += (_, e) =>
        {
            if (pressed is not { } start) return;
            if (e.LeftButton != MouseButtonState.Pressed) { pressed = null; return; }
            var moved = e.GetPosition(button) - start;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pressed = null; _dragging = true;
            // The drag loop takes the mouse capture, so the button raises no Click afterwards.
            try { DragDrop.DoDragDrop(button, new DataObject(PinFormat, entry.Target), DragDropEffects.Move); }
            finally { _dragging = false; }
        };
        button.AllowDrop = true;
        button.Drop += (_, e) => { if (e.Data.GetData(PinFormat) is string dragged) MovePin(dragged, pinned.FindIndex(a => a.Target == entry.Target)); };
        return button;
    }

    /// <summary>
    /// The pin takes the place at index and the others shift: moving the first of A, B, C to 2
    /// gives B, C, A. The save raises Changed, which rebuilds the bar in the new order.
    /// </summary>
    private void MovePin(string target, int index)
    {
        var pinned = _settings.Current.DockPinnedApps;
        int from = pinned.FindIndex(a => a.Target == target);
        if (from < 0 || index < 0 || index >= pinned.Count || from == index) return;
        var entry = pinned[from];
        pinned.RemoveAt(from); pinned.Insert(index, entry);
        _settings.Save();
    }

    /// <summary>
    /// The start path of the pins and the launcher window. Packaged apps open through Explorer's
    /// AppsFolder; shortcuts through the shell. Shell execution may hand the start to a running
    /// process and return null, which still counts as started. A started app moves to the front
    /// of the recent apps, which the launcher lists first.
    /// </summary>
    private bool Launch(LauncherEntry entry)
    {
        if (!entry.IsValid) return false;
        try
        {
            var start = entry.Target.StartsWith("shell:AppsFolder\\", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("explorer.exe") { ArgumentList = { entry.Target } }
                : new ProcessStartInfo(entry.Target) { UseShellExecute = true };
            Process.Start(start)?.Dispose();
        }
        catch (Exception ex) { Log.Write($"Dock could not start {entry.Target}.", ex); return false; }
        var recent = _settings.Current.DockRecentApps;
        recent.Remove(entry.Target); recent.Insert(0, entry.Target);
        if (recent.Count > RecentLimit) recent.RemoveRange(RecentLimit, recent.Count - RecentLimit);
        _settings.Save();
        return true;
    }

    private void OpenLauncher()
    {
        if (_launcherWindow is not null) { _launcherWindow.Activate(); return; }
        _launcherWindow = new DockLauncherWindow(_settings, _launcher, Launch);
        _launcherWindow.Closed += (_, _) => _launcherWindow = null;
        _launcherWindow.Show();
    }

    private void OpenUtilities()
    {
        if (_utilities is not null) { _utilities.Activate(); return; }
        _utilities = new DockUtilitiesWindow(_settings, _audio);
        _utilities.Closed += (_, _) => _utilities = null;
        _utilities.Show();
    }

    private void Reveal()
    {
        if (_bar is null) return;
        _leftSince = null;
        if (!_bar.IsVisible) _bar.Show();
        Refresh(); _refresh.Start();
    }

    private void Conceal() { _restSince = null; _refresh.Stop(); _bar?.Hide(); }

    private void RefreshTick(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        UpdateClock();
        if (_runningRow is not null) ShowRunning(ReadRunningWindows());
        // Placing again each second follows work-area changes such as a resized taskbar.
        Place();
    }

    private void UpdateClock() { if (_clock is not null) _clock.Text = DateTime.Now.ToString("t", CultureInfo.CurrentCulture); }

    private void SurfaceHeightChanged(double height) { if (_bar?.IsVisible == true && _settings.Current.DockPosition == "Top") Place(); }

    /// <summary>
    /// The work area is in device pixels, so the bar's DIP size is multiplied by its scale (144
    /// DPI gives 1.5). Bottom: centred, Gap above the work area's bottom, the top of the taskbar.
    /// Top: centred, Gap under the notch's current height measured from the screen's top.
    /// </summary>
    private void Place()
    {
        if (_bar is null) return;
        var hwnd = new WindowInteropHelper(_bar).Handle;
        if (hwnd == IntPtr.Zero) return;
        var screen = WindowStyler.ResolveScreen(_settings.Current.MonitorDeviceName);
        var work = screen.WorkingArea; double scale = Math.Max(96, NativeMethods.GetDpiForWindow(hwnd)) / 96.0;
        _bar.MaxWidth = Math.Max(0, work.Width / scale - 24);
        // The content is measured rather than the window, because a bar that auto-hide has not
        // shown yet has no layout; its size is still what the edge strip needs.
        if (_bar.Content is not FrameworkElement content) return;
        content.Measure(new Size(_bar.MaxWidth, double.PositiveInfinity));
        int width = (int)Math.Ceiling(content.DesiredSize.Width * scale), height = (int)Math.Ceiling(content.DesiredSize.Height * scale);
        if (width == 0) return;
        int left = work.Left + (work.Width - width) / 2;
        int top = _settings.Current.DockPosition == "Top"
            ? screen.Bounds.Top + (int)Math.Round((_window.SurfaceHeight + Gap) * scale)
            : work.Bottom - height - (int)Math.Round(Gap * scale);
        _placed = new NativeMethods.Rect { Left = left, Top = top, Right = left + width, Bottom = top + height };
        NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, left, top, 0, 0, NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
    }

    /// <summary>
    /// The strip is EdgeStrip DIPs deep inside the work area along the bar's edge, under the bar's
    /// horizontal span; resting in it for RevealDwell shows the bar. A shown bar stays while the
    /// cursor is on it or in the strip, a menu or drag is in progress, or the launcher or
    /// utilities window is open, and hides HideDelay after all of that has ended.
    /// </summary>
    private void WatchEdge(object? sender, EventArgs e)
    {
        if (_bar is null || !NativeMethods.GetCursorPos(out var cursor)) return;
        var work = WindowStyler.ResolveScreen(_settings.Current.MonitorDeviceName).WorkingArea;
        int depth = (int)Math.Ceiling(EdgeStrip * Math.Max(96, NativeMethods.GetDpiForWindow(new WindowInteropHelper(_bar).Handle)) / 96.0);
        int edge = _settings.Current.DockPosition == "Top" ? work.Top : work.Bottom - depth;
        bool underBar = cursor.X >= _placed.Left && cursor.X < _placed.Right;
        bool inStrip = underBar && cursor.Y >= edge && cursor.Y < edge + depth;
        var now = DateTime.UtcNow;
        if (!_bar.IsVisible)
        {
            _restSince = inStrip ? _restSince ?? now : null;
            if (_restSince is { } since && now - since >= RevealDwell) Reveal();
            return;
        }
        bool onBar = underBar && cursor.Y >= _placed.Top && cursor.Y < _placed.Bottom;
        if (inStrip || onBar || _menuOpen || _dragging || _launcherWindow is not null || _utilities is not null) { _leftSince = null; return; }
        _leftSince ??= now;
        if (now - _leftSince >= HideDelay) Conceal();
    }

    /// <summary>
    /// Rebuilt only when a window, its title or the active one changed, so hover and clicks are
    /// not disturbed every second.
    /// </summary>
    private void ShowRunning(IReadOnlyList<RunningAppWindow> windows)
    {
        // Windows already shown keep their place and new ones join at the end, so activating one
        // (which moves it to the top of the Z-order) does not move its button.
        var shown = _running.Select(w => w.Handle).ToList();
        windows = windows.OrderBy(w => shown.IndexOf(w.Handle) is var at && at >= 0 ? at : int.MaxValue).ToList();
        if (_runningRow is null || windows.SequenceEqual(_running)) return;
        _running = windows;
        _runningRow.Children.Clear();
        double itemSize = _settings.Current.DockSize - 10;
        if (windows.Count > 0) _runningRow.Children.Add(Separator(itemSize));
        foreach (var window in windows)
        {
            var content = new Grid { Width = itemSize - 4, Height = itemSize - 4 };
            content.Children.Add(new Image { Source = window.Icon, Width = itemSize * 0.6, Height = itemSize * 0.6 });
            if (window.IsActive)
                content.Children.Add(new Border { Width = itemSize * 0.35, Height = 3, CornerRadius = new CornerRadius(1.5), Background = Resource<Brush>("AccentBrush"), VerticalAlignment = VerticalAlignment.Bottom });
            _runningRow.Children.Add(ItemButton(content, window.Title, itemSize, () => Activate(window.Handle)));
        }
    }

    private static void Activate(nint handle)
    {
        if (NativeMethods.IsIconic(handle)) NativeMethods.ShowWindow(handle, NativeMethods.SW_RESTORE);
        NativeMethods.SetForegroundWindow(handle);
    }

    private List<RunningAppWindow> ReadRunningWindows()
    {
        var windows = new List<RunningAppWindow>();
        var foreground = NativeMethods.GetForegroundWindow();
        var className = new StringBuilder(32);
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (!IsAppWindow(hwnd, className)) return true;
            var title = new StringBuilder(NativeMethods.GetWindowTextLength(hwnd) + 1);
            NativeMethods.GetWindowText(hwnd, title, title.Capacity);
            windows.Add(new RunningAppWindow(hwnd, title.ToString(), WindowIcon(hwnd), hwnd == foreground));
            return true;
        }, IntPtr.Zero);
        foreach (var gone in _icons.Keys.Where(handle => windows.All(w => w.Handle != handle)).ToArray()) _icons.Remove(gone);
        return windows;
    }

    /// <summary>
    /// Roughly the taskbar's rule: visible, titled, unowned, no tool window, not cloaked (another
    /// virtual desktop or a suspended store app), not the desktop's Program Manager, and not one of
    /// NILO's own windows.
    /// </summary>
    private static bool IsAppWindow(nint hwnd, StringBuilder className)
    {
        if (!NativeMethods.IsWindowVisible(hwnd) || NativeMethods.GetWindowTextLength(hwnd) == 0 || NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER) != IntPtr.Zero) return false;
        if ((NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64() & WindowStyler.WsExToolWindow) != 0) return false;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var process);
        if (process == Environment.ProcessId) return false;
        if (NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return false;
        className.Clear(); NativeMethods.GetClassName(hwnd, className, className.Capacity);
        return className.ToString() != "Progman";
    }

    /// <summary>
    /// The icon the window reports (large, then small), else its class icon, else the stock
    /// application icon. The handles belong to the window, so they are copied, not destroyed.
    /// </summary>
    private ImageSource WindowIcon(nint hwnd)
    {
        if (_icons.TryGetValue(hwnd, out var cached)) return cached;
        var handle = QueryIcon(hwnd, NativeMethods.ICON_BIG);
        if (handle == IntPtr.Zero) handle = QueryIcon(hwnd, NativeMethods.ICON_SMALL2);
        if (handle == IntPtr.Zero) handle = NativeMethods.GetClassLongPtr(hwnd, NativeMethods.GCLP_HICON);
        ImageSource? icon = null;
        // A handle that went away with its window falls back to the stock icon.
        try { if (handle != IntPtr.Zero) icon = ToImage(handle); } catch { }
        return _icons[hwnd] = icon ?? (_genericIcon ??= ToImage(System.Drawing.SystemIcons.Application.Handle));
    }

    private static IntPtr QueryIcon(nint hwnd, int size) =>
        NativeMethods.SendMessageTimeout(hwnd, NativeMethods.WM_GETICON, size, IntPtr.Zero, NativeMethods.SMTO_ABORTIFHUNG, 100, out var icon) != IntPtr.Zero ? icon : IntPtr.Zero;

    /// <summary>
    /// A shortcut shows its shell icon; packaged apps, and shortcuts that are gone or unreadable,
    /// show the first letter of their name.
    /// </summary>
    private static FrameworkElement PinIcon(LauncherEntry entry, double size)
    {
        if (entry.Target.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            try { using var icon = System.Drawing.Icon.ExtractAssociatedIcon(entry.Target); if (icon is not null) return new Image { Source = ToImage(icon.Handle), Width = size, Height = size }; }
            catch { }
        }
        var letter = new TextBlock { Text = entry.Name.Trim()[..1].ToUpper(CultureInfo.CurrentCulture), FontSize = size * 0.55, FontWeight = FontWeights.SemiBold, Foreground = Resource<Brush>("AccentBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 4), Background = Resource<Brush>("AccentSubtleBrush"), Child = letter };
    }

    /// <summary>
    /// Copies the icon into a frozen bitmap, so the handle may be released afterwards.
    /// </summary>
    private static ImageSource ToImage(IntPtr icon)
    {
        var image = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        image.Freeze(); return image;
    }

    /// <summary>
    /// The launcher's fox head: two pointed ears and a muzzle as one filled shape.
    /// </summary>
    private static System.Windows.Shapes.Path FoxIcon(double size) =>
        new() { Data = Geometry.Parse("M0,0 L7,5 L13,5 L20,0 L19,10 L10,18 L1,10 Z"), Fill = Resource<Brush>("AccentBrush"), Stretch = Stretch.Uniform, Width = size, Height = size };

    private static Button ItemButton(object content, string tip, double size, Action click)
    {
        var button = new Button { Content = content, ToolTip = tip, Width = size, Height = size, Padding = new Thickness(0), Margin = new Thickness(2, 0, 2, 0), Style = Resource<Style>("IconButton") };
        button.Click += (_, _) => click();
        return button;
    }

    private static Border Separator(double size) => new() { Width = 1, Height = size * 0.6, Margin = new Thickness(6, 0, 6, 0), Background = Resource<Brush>("LineBrush") };

    /// <summary>
    /// An open menu keeps an auto-hidden bar shown, as its items reach past the bar.
    /// </summary>
    private ContextMenu Menu(params (string Header, bool Enabled, Action Action)[] items)
    {
        var menu = new ContextMenu();
        foreach (var (header, enabled, action) in items) { var item = new MenuItem { Header = header, IsEnabled = enabled }; item.Click += (_, _) => action(); menu.Items.Add(item); }
        menu.Opened += (_, _) => _menuOpen = true; menu.Closed += (_, _) => _menuOpen = false;
        return menu;
    }

    private static T Resource<T>(string key) => (T)Application.Current.FindResource(key);
}
