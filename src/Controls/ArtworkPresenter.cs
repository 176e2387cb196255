/*
 * Crossfades cover art by stacking two rounded borders in a grid. The lower border keeps the
 * outgoing image as a brush, while the upper one takes the new image and fades in over it.
 * SourceChanged drives every swap. ClearAnimation resets the pair to a settled state, and both
 * SourceChanged and Unloaded call it first, so no stale fade or old image lingers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Meldevio.Infrastructure;

namespace Meldevio.Controls;

/// <summary>
/// Displays the now-playing artwork with a non-destructive fade between tracks.
/// The incoming image replaces the source immediately; only the presenter's
/// local opacity animates over it. No blur. No transform animation.
/// </summary>
public sealed class ArtworkPresenter : Grid
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(ArtworkPresenter),
            new PropertyMetadata(null, SourceChanged));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(ArtworkPresenter),
            new PropertyMetadata(12.0, RadiusChanged));

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    private readonly Border _previous = new();
    private readonly Border _current = new();

    public ArtworkPresenter()
    {
        // Passive presentation: never intercepts clicks/keys meant for the parent chrome.
        IsHitTestVisible = false;
        // The corner radius is set by hand here because the property callback never runs for the
        // default value of 12.
        _previous.CornerRadius = _current.CornerRadius = new CornerRadius(12);
        Children.Add(_previous);
        // _current is added last, so it draws above _previous and fades in on top of the outgoing
        // image.
        Children.Add(_current);
        // Unloading mid-fade drops the old image and shows the new one at full opacity.
        Unloaded += (_, _) => ClearAnimation();
    }

    private static void RadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var presenter = (ArtworkPresenter)d;
        presenter._previous.CornerRadius = presenter._current.CornerRadius = new CornerRadius((double)e.NewValue);
    }

    private static void SourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var presenter = (ArtworkPresenter)d;
        // A swap during a running fade first settles the earlier one, so only one old image is
        // ever kept underneath.
        presenter.ClearAnimation();
        presenter._previous.Background = e.OldValue is ImageSource old
            ? new ImageBrush(old) { Stretch = Stretch.UniformToFill } : null;
        presenter._current.Background = e.NewValue is ImageSource image
            ? new ImageBrush(image) { Stretch = Stretch.UniformToFill } : null;
        // With no fade, the old image is dropped at once; a null source therefore leaves the
        // presenter blank immediately.
        if (!presenter.IsVisible || !MotionPolicy.Enabled || e.NewValue is null)
        {
            presenter._previous.Background = null;
            return;
        }
        // FillBehavior.Stop lets opacity fall back to the local value of 1 after the fade, so no
        // held animation keeps owning the property.
        var animation = new DoubleAnimation(0, 1, MotionPolicy.Duration(180)) { FillBehavior = FillBehavior.Stop };
        animation.Completed += (_, _) => presenter._previous.Background = null;
        presenter._current.BeginAnimation(OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }

    private void ClearAnimation()
    {
        _current.BeginAnimation(OpacityProperty, null);
        _current.Opacity = 1;
        _previous.Background = null;
    }
}
