/*
 * A progress bar driven through Progress. The change callback clamps the new value and sets Value
 * at once, then, if the bar is loaded, visible and motion is enabled, animates Value from the
 * figure shown on screen to the new one. On unload the animation is cleared and Value snaps to
 * Progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Meldevio.Infrastructure;

namespace Meldevio.Controls;

/// <summary>
/// A ProgressBar whose <see cref="Progress"/> glides to each new value over
/// 150 ms instead of stepping.
/// </summary>
public sealed class SmoothProgressBar : ProgressBar
{
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(
            nameof(Progress),
            typeof(double),
            typeof(SmoothProgressBar),
            new PropertyMetadata(0.0, Changed));

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public SmoothProgressBar()
    {
        Unloaded += (_, _) =>
        {
            BeginAnimation(ValueProperty, null);
            // After the animation is cleared, the clamped Progress becomes the displayed value;
            // NaN or infinite Progress gives Minimum, as in Changed.
            Value = double.IsFinite(Progress) ? Math.Clamp(Progress, Minimum, Maximum) : Minimum;
        };
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bar = (SmoothProgressBar)d;
        // NaN or infinite input falls back to Minimum.
        double target = double.IsFinite((double)e.NewValue)
            ? Math.Clamp((double)e.NewValue, bar.Minimum, bar.Maximum) : bar.Minimum;
        // This reads the displayed value, which may be mid-animation, before the animation is
        // cleared, so the new glide starts where the bar is.
        double from = bar.Value;
        bar.BeginAnimation(ValueProperty, null);
        // The base value is set first, so skipping the animation below still leaves the bar
        // correct.
        bar.Value = target;
        if (!bar.IsLoaded || !bar.IsVisible || !MotionPolicy.Enabled) return;
        bar.BeginAnimation(ValueProperty, new DoubleAnimation(from, target,
                MotionPolicy.Duration(150))
        {
            FillBehavior = FillBehavior.HoldEnd,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }
}
