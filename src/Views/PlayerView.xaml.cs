/*
 * Forwards playback button clicks to the view model and turns mouse presses and drags on the seek
 * area into fractional seek positions. A press captures the mouse, so the drag keeps seeking even
 * when the pointer leaves the area. Releasing the button seeks one last time and ends the drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Meldevio.Services;
using Meldevio.ViewModels;

namespace Meldevio.Views;

public partial class PlayerView : UserControl
{
    /// <summary>
    /// True from the press to the release on the seek area. Moves and releases are ignored while it
    /// is false.
    /// </summary>
    private bool _seeking;

    public PlayerView()
    {
        InitializeComponent();
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    private void Play_Click(object sender, RoutedEventArgs e) => Vm?.TogglePlay();
    private void Next_Click(object sender, RoutedEventArgs e) => Vm?.NextTrack();
    private void Previous_Click(object sender, RoutedEventArgs e) => Vm?.PreviousTrack();
    private void Mute_Click(object sender, RoutedEventArgs e) => Vm?.ToggleMute();

    private void SeekArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _seeking = true;
        // Capture keeps MouseMove and MouseLeftButtonUp arriving here even if the pointer leaves
        // the bar mid-drag.
        SeekArea.CaptureMouse();
        ApplySeek(e.GetPosition(SeekArea).X);
        e.Handled = true;
    }

    private void SeekArea_MouseMove(object sender, MouseEventArgs e)
    {
        if (_seeking && e.LeftButton == MouseButtonState.Pressed)
            ApplySeek(e.GetPosition(SeekArea).X);
    }

    private void SeekArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_seeking) return;
        ApplySeek(e.GetPosition(SeekArea).X);
        _seeking = false;
        SeekArea.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void ApplySeek(double x)
    {
        var width = SeekArea.ActualWidth;
        // A layout that has not been measured has zero width, and dividing by it would give no
        // usable fraction.
        if (width <= 0) return;
        // For example, with a width of 200: x = 50 gives 0.25, x = -10 clamps to 0, and x = 250
        // clamps to 1.
        Vm?.SeekToFraction(Math.Clamp(x / width, 0.0, 1.0));
    }
}
