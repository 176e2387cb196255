/*
 * The startup wordmark: the letters of NILO in ink on a dark rounded tile with a short accent line
 * under them. The island shape stays hidden during the intro, so the tile is what keeps the word
 * readable on any wallpaper. PrepareAsync builds the parts; once loaded, the tile fades and
 * settles, the letters rise in one after another and the line draws out. All of it ends well
 * inside Duration, so the intro's fade-out finds the logo at rest. Without motion the logo simply
 * shows at rest.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Meldevio.Infrastructure;

namespace Meldevio.Controls;

public sealed class AnimatedLogo : UserControl
{
    private const string Word = "NILO";

    private readonly List<(TextBlock Letter, TranslateTransform Rise)> _letters = new();
    private Border? _tile;
    private readonly ScaleTransform _tileScale = new(1, 1);
    private readonly ScaleTransform _lineScale = new(1, 1);
    /// <summary>
    /// The entrance plays once; a later Loaded (the view being re-hosted) shows the logo at rest.
    /// </summary>
    private bool _played;

    /// <summary>
    /// How long the intro shows the logo before fading to the idle island. NotchAnimationController
    /// passes it through MotionPolicy.Duration like every other time, and so does the logo's own
    /// motion, so the two stay in step at any animation speed.
    /// </summary>
    public static TimeSpan Duration => TimeSpan.FromSeconds(2);

    public AnimatedLogo()
    {
        Loaded += (_, _) => Play();
        Unloaded += (_, _) => Settle();
    }

    /// <summary>
    /// Builds the wordmark before the intro starts, so the first intro frame already has it laid
    /// out. Calling it again does nothing.
    /// </summary>
    public Task PrepareAsync()
    {
        Build();
        return Task.CompletedTask;
    }

    private void Build()
    {
        if (_tile is not null) return;
        var ink = (Brush)FindResource("InkBrush");

        var letters = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var c in Word)
        {
            var rise = new TranslateTransform();
            var letter = new TextBlock
            {
                Text = c.ToString(),
                FontSize = 40,
                FontWeight = FontWeights.SemiBold,
                Foreground = ink,
                Margin = new Thickness(4, 0, 4, 0),
                RenderTransform = rise
            };
            letters.Children.Add(letter);
            _letters.Add((letter, rise));
        }

        var line = new Border
        {
            Width = 56,
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Background = (Brush)FindResource("AccentBrush"),
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _lineScale
        };

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(letters);
        stack.Children.Add(line);

        _tile = new Border
        {
            Padding = new Thickness(40, 30, 40, 30),
            CornerRadius = new CornerRadius(28),
            Background = (Brush)FindResource("SurfaceBrush"),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _tileScale,
            Child = stack
        };
        Content = _tile;
    }

    private void Play()
    {
        Build();
        if (_played || !MotionPolicy.Enabled)
        {
            Settle();
            return;
        }
        _played = true;

        // Every part is put in its entry pose in this one pass, before the first frame renders.
        Animate(_tile!, OpacityProperty, 0, 1, 260, 0, new CubicEase { EasingMode = EasingMode.EaseOut });
        Animate(_tileScale, ScaleTransform.ScaleXProperty, 0.94, 1, 420, 0, new CubicEase { EasingMode = EasingMode.EaseOut });
        Animate(_tileScale, ScaleTransform.ScaleYProperty, 0.94, 1, 420, 0, new CubicEase { EasingMode = EasingMode.EaseOut });
        for (int i = 0; i < _letters.Count; i++)
        {
            // Letters follow each other 70 ms apart; the last one settles at about 750 ms.
            var begin = 160 + i * 70;
            Animate(_letters[i].Letter, OpacityProperty, 0, 1, 240, begin, new CubicEase { EasingMode = EasingMode.EaseOut });
            Animate(_letters[i].Rise, TranslateTransform.YProperty, 10, 0, 380, begin, new QuinticEase { EasingMode = EasingMode.EaseOut });
        }
        Animate(_lineScale, ScaleTransform.ScaleXProperty, 0, 1, 420, 520, new CubicEase { EasingMode = EasingMode.EaseOut });
    }

    /// <summary>
    /// The local value is set to the start value first: before its BeginTime an animation shows
    /// the base value, so a delayed part waits hidden instead of showing at rest.
    /// </summary>
    private static void Animate(DependencyObject target, DependencyProperty property, double from, double to, double ms, double begin, IEasingFunction ease)
    {
        target.SetValue(property, from);
        ((IAnimatable)target).BeginAnimation(property, new DoubleAnimation(from, to, MotionPolicy.Duration(ms))
        {
            BeginTime = MotionPolicy.Duration(begin),
            EasingFunction = ease
        });
    }

    /// <summary>
    /// Drops every animation and leaves the logo in its resting pose.
    /// </summary>
    private void Settle()
    {
        if (_tile is null) return;
        _tile.BeginAnimation(OpacityProperty, null);
        _tile.Opacity = 1;
        _tileScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _tileScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _tileScale.ScaleX = _tileScale.ScaleY = 1;
        _lineScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _lineScale.ScaleX = 1;
        foreach (var (letter, rise) in _letters)
        {
            letter.BeginAnimation(OpacityProperty, null);
            letter.Opacity = 1;
            rise.BeginAnimation(TranslateTransform.YProperty, null);
            rise.Y = 0;
        }
    }
}
