/*
 * Builds the whole settings window in code as one scrolling vertical stack of headings, notes,
 * checkboxes and drop-down lists, all made in the constructor in display order. Each control is
 * tied to the current settings object through getter and setter lambdas. Every change is written
 * and saved right away, so there is no apply or cancel step. The helpers add to the panel they are
 * given, so the order of calls is the order on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Meldevio.Services;

namespace Meldevio.Views;

/// <summary>
/// Jendela pengaturan komponen layar dari perilaku pointer sampai NILO Dock.
/// </summary>
public sealed class DesktopSettingsWindow : Window
{
    private readonly SettingsStore _settings;

    public DesktopSettingsWindow(SettingsStore settings)
    {
        _settings = settings;
        Title = "Desktop — NILO";
        Width = 520;
        Height = 700;
        MinWidth = 400;
        MinHeight = 380;
        // FindResource throws if a key is not found in the window's or application's resources, so
        // these brush and style keys must be defined before the window is built.
        Background = (Brush)FindResource("SurfaceBrush");
        Foreground = (Brush)FindResource("InkBrush");

        var panel = new StackPanel { Margin = new Thickness(26) };
        var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Storing the style under the ScrollBar type makes it the implicit style for every scroll
        // bar inside this viewer.
        scroller.Resources[typeof(ScrollBar)] = FindResource("DesktopScrollBar");
        Content = scroller;

        // All the lambdas below capture this one settings instance and read and write it directly.
        var s = _settings.Current;
        Heading(panel, "Notch adaptif");
        Note(panel, "NILO tetap di tepi atas. Saat tersimpan, arahkan kursor ke tengah tepi atas untuk memunculkannya.");
        Toggle(panel, "Sembunyikan otomatis saat aplikasi lain aktif",
            () => s.AdaptiveAutoHideEnabled, v => s.AdaptiveAutoHideEnabled = v);
        Toggle(panel, "Tampilkan penanda tipis saat tersembunyi", () => s.ShowHiddenIndicator, v => s.ShowHiddenIndicator = v);
        Toggle(panel, "Sembunyikan saat fullscreen", () => s.HideInFullscreen, v => s.HideInFullscreen = v);
        Toggle(panel, "Kurangi gerakan", () => s.ReducedMotion, v => s.ReducedMotion = v);
        // The stored value picks the matching entry; a value outside the list, such as a zone
        // width of 200, gives index -1, so no entry is shown until the user picks one.
        Number(panel, "Lebar area pemicu", [("Sempit · 160", 160), ("Standar · 240", 240), ("Lebar · 360", 360)], s.RevealZoneWidth, v => s.RevealZoneWidth = v);
        Number(panel, "Jeda pemicu", [("Cepat · 100 ms", 100), ("Standar · 180 ms", 180), ("Tenang · 350 ms", 350)], s.RevealDwellMs, v => s.RevealDwellMs = v);
        Number(panel, "Jeda menyimpan notch", [("0,8 detik", 800), ("1,4 detik", 1400), ("2,5 detik", 2500), ("4 detik", 4000)], s.RetractDelayMs, v => s.RetractDelayMs = v);

        Heading(panel, "NILO Dock");
        Note(panel, "Berjalan bersama taskbar Windows. Buka ikon rubah untuk mencari dan menyematkan aplikasi. Seret sematan untuk mengurutkan; klik kanan juga menyediakan pilihan urutan.");
        Toggle(panel, "Aktifkan Dock", () => s.DockEnabled, v => s.DockEnabled = v);
        Toggle(panel, "Sembunyikan Dock otomatis", () => s.DockAutoHide, v => s.DockAutoHide = v);
        Note(panel, "Dock tersembunyi muncul saat kursor berhenti di tepi area kerja dekat posisinya, tepat di atas taskbar Windows. Dock atas memakai area di bawah notch.");
        Choice(panel, "Posisi Dock", [("Bawah", "Bottom"), ("Atas, di bawah notch", "Top")], s.DockPosition, v => s.DockPosition = v);
        Number(panel, "Ukuran Dock", [("Kompak", 36), ("Standar", 48), ("Lapang", 60)], s.DockSize, v => s.DockSize = v);
        Toggle(panel, "Tampilkan aplikasi berjalan", () => s.DockShowRunningApps, v => s.DockShowRunningApps = v);
        Toggle(panel, "Tampilkan aplikasi yang disematkan", () => s.DockShowPinnedApps, v => s.DockShowPinnedApps = v);
        Toggle(panel, "Tampilkan jam", () => s.DockShowClock, v => s.DockShowClock = v);
        // The getter is Autostart.IsEnabled itself, so the box shows the real startup registration
        // rather than the StartWithWindows field. That field changes only if SetEnabled did not
        // throw. On failure the message is shown, and Toggle then reads the real state back.
        Toggle(panel, "Mulai bersama Windows", Autostart.IsEnabled, v =>
        {
            try
            {
                Autostart.SetEnabled(v);
                s.StartWithWindows = v;
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Startup NILO");
            }
        });
        Note(panel, "Made By Sample Author\nauthor@mail.example");
    }

    private void Heading(StackPanel panel, string text)
    {
        panel.Children.Add(new TextBlock { Text = text, FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 12) });
    }

    private void Note(StackPanel panel, string text)
    {
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MistBrush"), Margin = new Thickness(0, 0, 0, 10) });
    }

    private void Toggle(StackPanel panel, string label, Func<bool> get, Action<bool> set)
    {
        var checkbox = new CheckBox
        {
            Content = label,
            IsChecked = get(),
            Foreground = Foreground,
            Margin = new Thickness(0, 6, 0, 6)
        };
        // The order is set, save, then re-read through get(). This lets a setter that refuses or
        // fails put the box back to the real value. Save runs even when the setter caught an
        // error.
        checkbox.Click += (_, _) => { set(checkbox.IsChecked == true); _settings.Save(); checkbox.IsChecked = get(); };
        panel.Children.Add(checkbox);
    }

    private void Number(StackPanel panel, string label, IReadOnlyList<(string Text, int Value)> values, int current, Action<int> set)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 12, 0, 6) });
        var combo = new ComboBox
        {
            ItemsSource = values.Select(v => v.Text),
            SelectedIndex = values.ToList().FindIndex(v => v.Value == current),
            Style = (Style)FindResource("DesktopComboBox")
        };
        // The handler is attached after SelectedIndex is set, so the first selection does not
        // trigger a save.
        combo.SelectionChanged += (_, _) =>
        {
            // An index of -1 means nothing is selected, and nothing is written or saved.
            if (combo.SelectedIndex >= 0)
            {
                set(values[combo.SelectedIndex].Value);
                _settings.Save();
            }
        };
        panel.Children.Add(combo);
    }

    private void Choice<T>(StackPanel panel, string label, IReadOnlyList<(string Text, T Value)> values, T current, Action<T> set)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 12, 0, 6) });
        var combo = new ComboBox
        {
            ItemsSource = values.Select(v => v.Text),
            SelectedIndex = values.ToList().FindIndex(v => EqualityComparer<T>.Default.Equals(v.Value, current)),
            Style = (Style)FindResource("DesktopComboBox")
        };
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex >= 0)
            {
                set(values[combo.SelectedIndex].Value);
                _settings.Save();
            }
        };
        panel.Children.Add(combo);
    }
}
