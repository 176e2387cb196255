/*
 * Fades and lifts the current lyric line whenever the view model reports a new line or a change in
 * lyric availability. It also passes the lyric offset buttons through to the view model. The view
 * keeps at most one PropertyChanged subscription, which follows DataContext changes and the Loaded
 * and Unloaded events.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using Meldevio.Infrastructure;
using Meldevio.ViewModels;

namespace Meldevio.Views;

public partial class LyricsView : UserControl
{
    private MainViewModel? _vm;

    public LyricsView()
    {
        InitializeComponent();
        // Detach followed by Attach moves the single subscription to the new context. If the new
        // context is not a MainViewModel, the view is simply left unsubscribed.
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        Detach();
        Attach();
    }

    private void Attach()
    {
        // The guard stops a second subscription when Loaded fires after DataContextChanged has
        // already attached, which would otherwise run each animation twice.
        if (_vm is not null || DataContext is not MainViewModel viewModel) return;
        _vm = viewModel;
        _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void Detach()
    {
        if (_vm is null) return;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = null;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.LyricCurrent)
            && e.PropertyName != nameof(MainViewModel.HasLyrics)) return;
        // Off-screen changes skip the animation. The bound text still updates.
        if (!IsVisible) return; // flip the text silently off-screen, no animation

        // With MotionPolicy.Enabled false, both animations start at their end values (opacity 1,
        // offset 0), so the line changes without any visible motion.
        var fade = new DoubleAnimation(MotionPolicy.Enabled ? 0.4 : 1, 1, MotionPolicy.Duration(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        var rise = new DoubleAnimation(MotionPolicy.Enabled ? 4 : 0, 0, MotionPolicy.Duration(260))
        {
            EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut }
        };

        // The transform is created on first use so the Y animation always has a TranslateTransform
        // to act on.
        if (CurrentLine.RenderTransform is not TranslateTransform)
            CurrentLine.RenderTransform = new TranslateTransform();

        CurrentLine.BeginAnimation(OpacityProperty, fade);
        ((TranslateTransform)CurrentLine.RenderTransform).BeginAnimation(TranslateTransform.YProperty, rise);
    }

    /// <summary>
    /// Each click moves the lyric offset by 500 in either direction.
    /// </summary>
    private void OffsetMinus_Click(object sender, RoutedEventArgs e) => _vm?.ShiftLyricOffset(-500);
    private void OffsetPlus_Click(object sender, RoutedEventArgs e) => _vm?.ShiftLyricOffset(500);
}
