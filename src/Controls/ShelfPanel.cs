/*
 * Lays children out left to right in one row, each at its desired width, and slides a child from
 * its old position to its new slot whenever the arrangement moves it. The previous slot of every
 * child is kept in _positions so the offset can be computed on the next arrange.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Meldevio.Infrastructure;

namespace Meldevio.Controls;

public sealed class ShelfPanel : Panel
{
    private readonly Dictionary<UIElement, double> _positions = new();

    protected override Size MeasureOverride(Size available)
    {
        double width = 0, height = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Width is unbounded so each child takes its natural width, and the panel asks for the
            // sum of those widths.
            child.Measure(new Size(double.PositiveInfinity, available.Height));
            width += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Any other kind of RenderTransform on a child is replaced by a TranslateTransform.
            var translate = child.RenderTransform as TranslateTransform
                ?? new TranslateTransform();
            // Delta is where the child was drawn minus its new slot. For example, old slot 120,
            // current offset 0 and new slot 40 give +80, which animates down to 0. Adding
            // translate.X keeps a slide that is already in flight continuous. New children get 0.
            double delta = _positions.TryGetValue(child, out double old)
                ? old + translate.X - x : 0;
            child.Arrange(new Rect(x, 0, child.DesiredSize.Width, final.Height));
            child.RenderTransform = translate;
            _positions[child] = x;
            if (Math.Abs(delta) > 0.1 && MotionPolicy.Enabled)
                translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(delta, 0,
                        MotionPolicy.Duration(180))
                {
                    FillBehavior = FillBehavior.HoldEnd,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            else
            {
                translate.BeginAnimation(TranslateTransform.XProperty, null);
                translate.X = 0;
            }
            x += child.DesiredSize.Width;
        }
        // Entries for removed children are dropped so the dictionary does not keep them.
        foreach (var stale in _positions.Keys
                     .Where(c => !InternalChildren.Contains(c)).ToArray())
            _positions.Remove(stale);
        return final;
    }
}
