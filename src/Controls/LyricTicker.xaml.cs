/*
 * Shows one lyric line beside an accent bar and plays a short fade-and-rise entrance when the line
 * changes or the control becomes visible again. OnCurrentChanged copies the text into the
 * TextBlock. AnimateIn chooses between snapping into place, hiding an empty line and animating.
 * StopMotion freezes everything in its resting pose on unload or hide.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Meldevio.Controls;

public partial class LyricTicker : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty CurrentProperty =
        DependencyProperty.Register(nameof(Current), typeof(string),
            typeof(LyricTicker), new PropertyMetadata(string.Empty, OnCurrentChanged));

    public string Current
    {
        get => (string)GetValue(CurrentProperty);
        set => SetValue(CurrentProperty, value);
    }

    public LyricTicker()
    {
        InitializeComponent();
        Loaded += (_, _) => AnimateIn();
        Unloaded += (_, _) => StopMotion();
        IsVisibleChanged += (_, e) =>
        {
            if (IsVisible) AnimateIn(); else StopMotion();
        };
    }

    private void StopMotion()
    {
        Line.BeginAnimation(OpacityProperty, null);
        LineSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
        AccentBar.BeginAnimation(OpacityProperty, null);
        // The line is left fully shown or hidden by its text. AccentBar, with its animation
        // removed, shows whatever local opacity it last had.
        Line.Opacity = string.IsNullOrWhiteSpace(Line.Text) ? 0 : 1;
        LineSlide.Y = 0;
    }

    private static void OnCurrentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ticker = (LyricTicker)d;
        // A null Current becomes an empty line, which AnimateIn then treats as hidden.
        ticker.Line.Text = e.NewValue as string ?? string.Empty;
        // Text set while unloaded or hidden is not animated now; the Loaded or IsVisibleChanged
        // handler plays the entrance later.
        if (ticker.IsLoaded && ticker.IsVisible) ticker.AnimateIn();
    }

    private void AnimateIn()
    {
        if (!Meldevio.Infrastructure.MotionPolicy.Enabled)
        {
            Line.BeginAnimation(OpacityProperty, null);
            LineSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            AccentBar.BeginAnimation(OpacityProperty, null);
            Line.Opacity = string.IsNullOrWhiteSpace(Line.Text) ? 0 : 1;
            LineSlide.Y = 0;
            // Without motion, the accent bar simply mirrors the line: shown with text, hidden
            // without.
            AccentBar.Opacity = Line.Opacity;
            return;
        }

        // An empty line must never enter with opacity or motion.
        if (string.IsNullOrWhiteSpace(Line.Text))
        {
            Line.BeginAnimation(OpacityProperty, null);
            Line.Opacity = 0;
            AccentBar.BeginAnimation(OpacityProperty, null);
            AccentBar.Opacity = 0;
            return;
        }

        Line.BeginAnimation(OpacityProperty, null);
        LineSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
        // The local values match the animations' starting values, so the line sits in its entry
        // pose from the first frame.
        Line.Opacity = 0.12;
        LineSlide.Y = 5;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var span = Meldevio.Infrastructure.MotionPolicy.Duration(220);
        Line.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.12, 1, span) { EasingFunction = ease });
        // The 5-pixel rise uses the 260 duration, longer than the 220 fade, so the line finishes
        // settling after it is already opaque.
        LineSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(5, 0, Meldevio.Infrastructure.MotionPolicy.Duration(260)) { EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut } });
        // The bar fades from 0.35 to 0.85 and holds there, since these animations keep the default
        // HoldEnd.
        AccentBar.BeginAnimation(OpacityProperty, new DoubleAnimation(0.35, 0.85, span) { EasingFunction = ease });
    }
}
