/*
 * Draws a notch outline filling the element's bounds. On every render it clamps the radius
 * properties to the current size, builds a closed geometry, fills it with Fill, and then, if a
 * Stroke pen exists and EdgeOpacity is above zero, strokes the same geometry at that opacity. The
 * Stroke callback rebuilds the cached pen, and every property is registered with AffectsRender, so
 * any change redraws the shape.
 */
using System.Windows;
using System.Windows.Media;

namespace Meldevio.Controls;

/// <summary>
/// Rounded rectangle with concave upper ears, used as the notch outline.
/// An optional <see cref="Stroke"/> draws a faint edge at <see cref="EdgeOpacity"/>.
/// </summary>
public sealed class NotchShape : FrameworkElement
{
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        double width = ActualWidth, height = ActualHeight;
        // Nothing is drawn while either dimension is under 4 pixels.
        if (width < 4 || height < 4) return;

        // The ear radius is capped by the height and by half the width. For example, width 200,
        // height 32 and EarRadius 11 give earR 11.
        double earR = System.Math.Clamp(EarRadius, 0, System.Math.Min(height, width / 2));
        double interior = width - earR * 2;
        // The body between the two ears must be wider than 2 pixels. With the default ear of 11, a
        // width of 24 leaves exactly 2, so nothing is drawn.
        if (interior <= 2) return;

        // Bottom corners are capped at half the height and half the body width so the two arcs
        // cannot overlap. In the example above, CornerRadius 18 becomes min(16, 89) = 16.
        double r = System.Math.Clamp(CornerRadius, 0, System.Math.Min(height / 2, interior / 2));
        double topR = System.Math.Clamp(TopCornerRadius, 0, System.Math.Min(height / 2, width / 2));
        // xl and xr are the body's side edges, inset from each outer edge by the ear radius.
        double xl = earR, xr = width - earR;

        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            // The figure starts where the top-left rounding ends and is closed, so the final arc
            // meets this point.
            ctx.BeginFigure(new Point(topR, 0), isFilled: true, isClosed: true);
            // Flat top edge.
            ctx.LineTo(new Point(width - topR, 0), isStroked: true, isSmoothJoin: false);
            // A positive TopCornerRadius draws a convex arc down to the body side. At zero, a
            // counterclockwise arc of the ear radius curves from the outer corner in to the body
            // instead, giving the concave ear.
            if (topR > 0)
            {
                ctx.ArcTo(new Point(xr, topR), new Size(topR, topR), 0, isLargeArc: false,
                    SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
            else
            {
                ctx.ArcTo(new Point(xr, earR), new Size(earR, earR), 0, isLargeArc: false,
                    SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
            }
            // Next comes the right body side, then the bottom-right corner, the bottom edge and
            // the bottom-left corner.
            ctx.LineTo(new Point(xr, height - r), isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(new Point(xr - r, height), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(xl + r, height), isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(new Point(xl, height - r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            // The left side rises to topR with a top corner, else to earR, mirroring where the
            // right-hand top arc ended.
            ctx.LineTo(new Point(xl, topR > 0 ? topR : earR), isStroked: true, isSmoothJoin: false);
            if (topR > 0)
                ctx.ArcTo(new Point(topR, 0), new Size(topR, topR), 0, false, SweepDirection.Clockwise, true, false);
            else
                ctx.ArcTo(new Point(0, 0), new Size(earR, earR), 0, false, SweepDirection.Counterclockwise, true, false);
        }
        // The geometry is rebuilt on every render and never changed afterwards, so it is frozen
        // before drawing.
        geom.Freeze();

        // The fill is drawn with no pen, so the faint edge below does not widen the filled area.
        drawingContext.DrawGeometry(Fill, pen: null, geom);
        if (_edgePen is not null && EdgeOpacity > 0)
        {
            // Opacity is clamped to 0..1 and applies only to the edge stroke, not to the fill.
            drawingContext.PushOpacity(System.Math.Clamp(EdgeOpacity, 0, 1));
            drawingContext.DrawGeometry(null, _edgePen, geom);
            drawingContext.Pop();
        }
    }

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(NotchShape),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                static (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
                {
                    var shape = (NotchShape)d;
                    // The pen is fixed at 0.75 wide. A null or non-brush value clears it, which
                    // turns the edge off entirely.
                    shape._edgePen = e.NewValue is Brush brush ? new Pen(brush, 0.75) : null;
                    if (shape._edgePen?.CanFreeze == true) shape._edgePen.Freeze();
                }));
    /// <summary>
    /// The default edge opacity of 0.04 keeps the stroke barely visible unless it is raised.
    /// </summary>
    public static readonly DependencyProperty EdgeOpacityProperty =
        DependencyProperty.Register(nameof(EdgeOpacity), typeof(double), typeof(NotchShape),
            new FrameworkPropertyMetadata(0.04, FrameworkPropertyMetadataOptions.AffectsRender));

    private Pen? _edgePen;
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double EdgeOpacity { get => (double)GetValue(EdgeOpacityProperty); set => SetValue(EdgeOpacityProperty, value); }

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(NotchShape),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(5, 6, 12)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(NotchShape),
            new FrameworkPropertyMetadata(18.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TopCornerRadiusProperty =
        DependencyProperty.Register(nameof(TopCornerRadius), typeof(double), typeof(NotchShape),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EarRadiusProperty =
        DependencyProperty.Register(nameof(EarRadius), typeof(double), typeof(NotchShape),
            new FrameworkPropertyMetadata(11.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }
    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
    public double TopCornerRadius
    {
        get => (double)GetValue(TopCornerRadiusProperty);
        set => SetValue(TopCornerRadiusProperty, value);
    }
    public double EarRadius
    {
        get => (double)GetValue(EarRadiusProperty);
        set => SetValue(EarRadiusProperty, value);
    }
}
