/*
 * Builds the whole popup in code: a date header, a month grid you can page through, a volume
 * slider with mute, and network, battery and Bluetooth status lines with settings shortcuts. On
 * load it draws the calendar, reads every status, places itself above the dock on the configured
 * monitor and starts a ten-second timer that reads the status again. Each refresh also redraws the
 * calendar once the day has changed, and starts a Bluetooth read that runs asynchronously and is
 * guarded against overlap. Closing stops the timer and makes pending work skip UI writes.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Meldevio.Interop;
using Meldevio.Interop.CoreAudio;
using Meldevio.Models;
using Meldevio.Services;

namespace Meldevio.Views;

public sealed class DockUtilitiesWindow : Window
{
    private readonly AudioService _audio;
    private readonly SettingsStore _settings;
    private readonly TextBlock _date = new(), _network = new(), _battery = new(), _bluetooth = new(), _volumeLabel = new();
    private readonly UniformGrid _days = new() { Columns = 7 };
    private readonly TextBlock _monthLabel = new() { TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Slider _volume;
    private readonly DispatcherTimer _refresh = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Always the first day of the shown month, because AddMonths keeps day 1; RenderCalendar uses
    /// its DayOfWeek to count the blank leading cells.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// _syncing stops programmatic slider writes from echoing back to audio, _closed blocks UI
    /// writes after close, and _readingBluetooth prevents overlapping radio queries.
    /// </summary>
    private bool _syncing, _closed, _readingBluetooth;
    /// <summary>
    /// The date of the last render; RefreshStatus compares it with today so the highlight moves
    /// after midnight.
    /// </summary>
    private DateTime _renderedToday;

    public DockUtilitiesWindow(SettingsStore settings, AudioService audio)
    {
        _settings = settings; _audio = audio;
        Title = "Kalender & pengaturan cepat — NILO"; Width = 390; SizeToContent = SizeToContent.Height; MaxHeight = 720;
        WindowStyle = WindowStyle.ToolWindow; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Background = (Brush)FindResource("SurfaceBrush"); Foreground = (Brush)FindResource("InkBrush");

        StackPanel root = new() { Margin = new Thickness(22) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _date.FontSize = 16; _date.FontWeight = FontWeights.SemiBold; _date.Margin = new Thickness(0, 0, 0, 18); root.Children.Add(_date);

        DockPanel month = new();
        // Paging redraws the grid; a day is highlighted only when the shown month contains today.
        Button previous = ActionButton("‹", () => { _month = _month.AddMonths(-1); RenderCalendar(); }), next = ActionButton("›", () => { _month = _month.AddMonths(1); RenderCalendar(); });
        previous.Width = next.Width = 36; DockPanel.SetDock(previous, Dock.Left); DockPanel.SetDock(next, Dock.Right);
        month.Children.Add(previous); month.Children.Add(next); month.Children.Add(_monthLabel); root.Children.Add(month);
        UniformGrid weekdays = new() { Columns = 7, Margin = new Thickness(0, 10, 0, 4) };
        var format = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
        // Rotates the day names to start at FirstDayOfWeek: with Monday first (1), indices run
        // 1..6 then 0, so Sunday is last, matching RenderCalendar's offset.
        for (int i = 0; i < 7; i++) weekdays.Children.Add(new TextBlock { Text = format.AbbreviatedDayNames[((int)format.FirstDayOfWeek + i) % 7], Foreground = (Brush)FindResource("MistBrush"), TextAlignment = TextAlignment.Center, FontSize = 11 });
        root.Children.Add(weekdays); root.Children.Add(_days);
        root.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("LineBrush"), Margin = new Thickness(0, 16, 0, 12) });
        root.Children.Add(_volumeLabel);
        _volume = new Slider { Minimum = 0, Maximum = 100, Style = (Style)FindResource("SlimSlider"), Margin = new Thickness(0, 12, 0, 10) };
        // Applies only user changes. The flag is set while RefreshStatus writes Value, so reading
        // the volume never sets it again. This label drops the mute suffix until the next refresh.
        _volume.ValueChanged += (_, _) => { if (!_syncing && _audio?.IsAvailable == true) { _audio.SetVolumePercent((int)Math.Round(_volume.Value)); _volumeLabel.Text = $"Volume · {(int)_volume.Value}%"; } };
        root.Children.Add(_volume);
        UniformGrid audioRow = new() { Columns = 2 };
        // Toggles from the current mute state, then refreshes so the label shows the new state at
        // once; without audio it opens sound settings instead.
        audioRow.Children.Add(ActionButton("Bisu / bunyikan", () => { if (_audio?.IsAvailable == true) { _audio.SetMuted(!_audio.GetMuted()); RefreshStatus(); } else OpenSettings("sound"); })); audioRow.Children.Add(ActionButton("Output audio ↗", () => OpenSettings("sound"))); root.Children.Add(audioRow);
        foreach (TextBlock line in new[] { _network, _battery, _bluetooth }) { line.Margin = new Thickness(0, 10, 0, 0); line.TextWrapping = TextWrapping.Wrap; line.FontSize = 12; root.Children.Add(line); }
        UniformGrid controls = new() { Columns = 2, Margin = new Thickness(0, 12, 0, 0) };
        foreach ((string label, string page) in new[] { ("Jaringan ↗", "network-status"), ("Bluetooth ↗", "bluetooth"), ("Kecerahan ↗", "display"), ("Baterai ↗", "batterysaver") })
            controls.Children.Add(ActionButton(label, () => OpenSettings(page))); root.Children.Add(controls);
        root.Children.Add(new TextBlock { Text = "Pilihan bertanda ↗ membuka pengaturan Windows.", FontSize = 11, Foreground = (Brush)FindResource("MistBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        // Place runs after content is filled, so its measured size is real. DPI changes are
        // handled only for this window's own event and deferred until layout at the new scale
        // settles.
        Loaded += (_, _) => { RenderCalendar(); RefreshStatus(); Place(); _refresh.Start(); }; DpiChanged += (_, e) => { if (ReferenceEquals(e.OriginalSource, this) && !_closed) Dispatcher.BeginInvoke(Place); }; _refresh.Tick += Tick;
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; } };
        // Unsubscribing Tick and setting _closed keep later ticks and pending Bluetooth results
        // from touching the closed window.
        Closed += (_, _) => { _closed = true; _refresh.Stop(); _refresh.Tick -= Tick; };
    }

    private Button ActionButton(string text, Action action) { Button button = new() { Content = text, Style = (Style)FindResource("IconButton"), Height = 32, Margin = new Thickness(2), Background = (Brush)FindResource("ElevatedSurfaceBrush"), Padding = new Thickness(8, 0, 8, 0) }; button.Click += (_, _) => action(); return button; }
    /// <summary>
    /// Leading blanks count from the week start: a month starting Wednesday (3) with Monday first
    /// (1) gives (3-1+7)%7 = 2 empty cells, while a Sunday start with Sunday first gives 0.
    /// </summary>
    private void RenderCalendar() { _renderedToday = DateTime.Today; _monthLabel.Text = _month.ToString("Y", System.Globalization.CultureInfo.CurrentCulture); _days.Children.Clear(); var first = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek; int leading = ((int)_month.DayOfWeek - (int)first + 7) % 7; for (int i = 0; i < leading; i++) _days.Children.Add(new Border { Height = 30 }); for (int day = 1; day <= DateTime.DaysInMonth(_month.Year, _month.Month); day++) { DateTime date = _month.AddDays(day - 1); bool isToday = date == DateTime.Today; _days.Children.Add(new Border { Height = 30, CornerRadius = new CornerRadius(6), Background = isToday ? (Brush)FindResource("AccentSubtleBrush") : Brushes.Transparent, Child = new TextBlock { Text = day.ToString(System.Globalization.CultureInfo.CurrentCulture), TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource(isToday ? "AccentBrush" : "InkBrush"), ToolTip = date.ToString("D") } }); } }
    private void Tick(object? sender, EventArgs e) => RefreshStatus();
    private void RefreshStatus()
    {
        // The date text is rewritten on every tick, and the grid is drawn again only when the day
        // has changed since the last render.
        if (_closed) return; _date.Text = DateTime.Now.ToString("D", System.Globalization.CultureInfo.CurrentCulture); if (_renderedToday != DateTime.Today) RenderCalendar(); _syncing = true;
        // The finally clears _syncing even if an audio call throws, so later user drags still
        // reach the audio service.
        try { _volume.IsEnabled = _audio?.IsAvailable == true; if (_volume.IsEnabled) { _volume.Value = _audio.GetVolumePercent(); _volumeLabel.Text = $"Volume · {(int)_volume.Value}%" + (_audio.GetMuted() ? " · bisu" : ""); } else _volumeLabel.Text = "Audio tidak tersedia · buka pengaturan output"; } finally { _syncing = false; }
        // Reports the first interface that is up and is neither loopback nor tunnel, by name only;
        // this does not prove internet reachability. Any exception shows the fallback text.
        try { var network = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)); _network.Text = network == null ? "Jaringan · tidak ada sambungan aktif" : "Jaringan · " + network.Name; } catch { _network.Text = "Status jaringan tidak tersedia"; }
        // Power is read on every tick; charging takes precedence over the on-AC text.
        PowerInfo power = new PowerService().Read(); _battery.Text = power.Present ? $"Baterai · {power.Percent}%" + (power.Charging ? " · mengisi" : power.OnAc ? " · terhubung listrik" : "") : "Baterai tidak dilaporkan oleh perangkat";
        // The task is discarded on purpose; RefreshBluetoothAsync catches its own errors.
        _ = RefreshBluetoothAsync();
    }
    private async Task RefreshBluetoothAsync()
    {
        // A query slower than the ten-second tick would otherwise start a second one; the check
        // and set both run on the UI thread.
        if (_readingBluetooth) return; _readingBluetooth = true;
        // Any radio on shows active, all off shows off, and any other mix shows unavailable.
        // _closed is checked again after the await because the window may have closed meanwhile.
        try { var radios = await Windows.Devices.Radios.Radio.GetRadiosAsync(); if (_closed) return; var bluetooth = radios.Where(r => r.Kind == Windows.Devices.Radios.RadioKind.Bluetooth).ToArray(); _bluetooth.Text = bluetooth.Length == 0 ? "Radio Bluetooth tidak dilaporkan" : "Bluetooth · " + (bluetooth.Any(r => r.State == Windows.Devices.Radios.RadioState.On) ? "aktif" : bluetooth.All(r => r.State == Windows.Devices.Radios.RadioState.Off) ? "mati" : "tidak tersedia"); }
        catch { if (!_closed) _bluetooth.Text = "Status Bluetooth tidak tersedia · buka pengaturan Windows"; }
        finally { _readingBluetooth = false; }
    }
    /// <summary>
    /// Only the five known pages reach the ms-settings: shell launch, and any other value returns
    /// silently. A launch failure is shown to the user rather than thrown.
    /// </summary>
    public static void OpenSettings(string page) { if (page is not ("sound" or "network-status" or "bluetooth" or "display" or "batterysaver")) return; try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:" + page) { UseShellExecute = true })?.Dispose(); } catch (Exception ex) { MessageBox.Show("Windows tidak dapat membuka pengaturan: " + ex.Message, "NILO"); } }
    /// <summary>
    /// The working area is in physical pixels, so sizes in DIPs are multiplied by scale (for
    /// example 144 DPI gives 1.5). The window is centred horizontally and placed dock size plus 30
    /// DIPs above the bottom, clamped to stay 12 DIPs inside the area. SetWindowPos moves it
    /// without resizing or activating it.
    /// </summary>
    private void Place() { IntPtr handle = new WindowInteropHelper(this).Handle; System.Drawing.Rectangle work = WindowStyler.ResolveScreen(_settings.Current.MonitorDeviceName).WorkingArea; double scale = Math.Max(96, NativeMethods.GetDpiForWindow(handle)) / 96.0; Width = Math.Min(390, work.Width / scale - 24); MaxHeight = work.Height / scale - 24; UpdateLayout(); double left = work.Left + (work.Width - ActualWidth * scale) / 2, top = Math.Clamp(work.Bottom - (ActualHeight + _settings.Current.DockSize + 30) * scale, work.Top + 12 * scale, Math.Max(work.Top + 12 * scale, work.Bottom - ActualHeight * scale - 12 * scale)); NativeMethods.SetWindowPos(handle, IntPtr.Zero, (int)left, (int)top, 0, 0, NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate); }
}
