/*
 * Draws a circular progress ring: a full track circle plus a clockwise arc from 12 o'clock whose
 * length follows a 0–1 fraction. Consumers set Percent. Its change callback cleans and clamps the
 * value, then either eases the private AnimatedPercent toward it or snaps it there.
 * AnimatedPercent is the only value OnRender reads. Every visual property is registered with
 * AffectsRender, so any change or animation tick redraws the ring from scratch.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Meldevio.Infrastructure;

namespace Meldevio.Controls;

public sealed class ArcRing : FrameworkElement
{
    public static readonly DependencyProperty PercentProperty = DependencyProperty.Register(
        nameof(Percent), typeof(double), typeof(ArcRing),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnPercentChanged));

    public double Percent
    {
        get => (double)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(ArcRing),
        new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    /// <summary>
    /// The default track is white at alpha 34 of 255, a faint ring that shows even at zero
    /// progress.
    /// </summary>
    public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register(
        nameof(TrackBrush), typeof(Brush), typeof(ArcRing),
        new FrameworkPropertyMetadata(
            new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
            FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush TrackBrush
    {
        get => (Brush)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(ArcRing),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    // Percent is the value consumers set; AnimatedPercent is what renders.
    // It eases toward Percent only when loaded, visible and motion is enabled;
    // otherwise it snaps to the target.
    private double AnimatedPercent
    {
        get => (double)GetValue(AnimatedPercentProperty);
        set => SetValue(AnimatedPercentProperty, value);
    }

    /// <summary>
    /// AffectsRender is what makes each animation tick call OnRender, so the arc grows frame by
    /// frame without a manual invalidate.
    /// </summary>
    private static readonly DependencyProperty AnimatedPercentProperty =
        DependencyProperty.Register(nameof(AnimatedPercent), typeof(double), typeof(ArcRing),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    private static void OnPercentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ring = (ArcRing)d;
        double target = (double)e.NewValue;
        // Percent itself keeps the raw value; only the render target is cleaned, so Percent 1.4
        // stays 1.4 but draws as a full ring.
        if (double.IsNaN(target)) target = 0; // NaN poisons AnimatedPercent via the animation and never recovers
        target = Math.Clamp(target, 0, 1);
        // The snap path also covers tiny changes: moving from 0.5000 to 0.5003 is under 0.0005 and
        // is set directly instead of starting a 240 ms animation.
        if (!ring.IsLoaded || !ring.IsVisible || !MotionPolicy.Enabled || Math.Abs(ring.AnimatedPercent - target) < 0.0005)
        {
            // An active animation overrides a local value, so it must be removed before the
            // assignment below can take effect.
            ring.BeginAnimation(AnimatedPercentProperty, null);
            ring.AnimatedPercent = target;
            return;
        }
        // From is the current animated value, so retargeting mid-flight continues from where the
        // arc is drawn instead of jumping back.
        var animation = new DoubleAnimation(ring.AnimatedPercent, target, MotionPolicy.Duration(240))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        ring.BeginAnimation(AnimatedPercentProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Thickness is floored at 1 so a zero or negative value still draws a visible stroke.
        double t = Math.Max(1, Thickness);
        // The pen straddles the path, so half the thickness is taken off to keep the stroke inside
        // the bounds: 40×30 with thickness 6 gives radius 15 − 3 = 12.
        double radius = Math.Min(ActualWidth, ActualHeight) / 2 - t / 2;
        if (radius <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);

        var track = new Pen(TrackBrush, t);
        track.Freeze();
        drawingContext.DrawEllipse(null, track, center, radius, radius);

        double p = Math.Clamp(AnimatedPercent, 0, 1);
        // Below this the arc would be a sub-pixel sliver, so only the track is drawn.
        if (p <= 0.0001) return;

        var arc = new Pen(Stroke, t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        arc.Freeze();

        // An arc whose start and end coincide is degenerate and draws nothing, so near-complete
        // values use a full ellipse instead.
        if (p >= 0.999)
        {
            drawingContext.DrawEllipse(null, arc, center, radius, radius);
            return;
        }

        double startAngle = -90; // 12 o'clock
        // For example, p = 0.25 gives an end angle of 0°, which is 3 o'clock, and p = 0.75 gives
        // 180°, which is 9 o'clock.
        double endAngle = startAngle + (p * 360);
        Point start = PointOnCircle(center, radius, startAngle);
        Point end = PointOnCircle(center, radius, endAngle);

        var geometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open())
        {
            ctx.BeginFigure(start, false, false);
            // The large-arc flag must flip past half, or for p = 0.75 the ArcTo would take the
            // short 90° way round instead of 270°.
            ctx.ArcTo(end, new Size(radius, radius), 0, p > 0.5, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        drawingContext.DrawGeometry(null, arc, geometry);
    }

    private static Point PointOnCircle(Point center, double radius, double angleDegrees)
    {
        // Degrees are measured clockwise from 3 o'clock because screen Y grows downward, which is
        // why −90 lands at 12 o'clock.
        double rad = angleDegrees * Math.PI / 180.0;
        return new Point(
            center.X + radius * Math.Cos(rad),
            center.Y + radius * Math.Sin(rad));
    }
}
