/*
 * Animates a floating overlay between resting layouts: each call writes the starting values,
 * builds a Storyboard of width, height, corner, opacity and slide animations, and then snaps to
 * the exact final state through SetFinal when the Storyboard completes. Every Storyboard is begun
 * as controllable on the owner, and Cancel removes it. _generation is captured before each
 * animation, so completion handlers left over from a cancelled run return without doing anything.
 * Content changes cross-fade: a bitmap of the old stage fades out while the newly assigned live
 * content fades in. The same machinery plays the startup intro and slides the edge element in or
 * out.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Meldevio.Controls;

public sealed class NotchAnimationController : IDisposable
{
    private readonly FrameworkElement _owner;
    private readonly FrameworkElement _host;
    private readonly FrameworkElement _navigation;
    private readonly NotchShape _shape;
    private readonly ContentControl _content;
    private readonly TranslateTransform _slide;
    private readonly TranslateTransform _navigationSlide;
    private readonly ScaleTransform _scale;
    private readonly Action _regionChanged;
    private Storyboard? _storyboard;
    /// <summary>
    /// Incremented by every Cancel; handlers compare the value they captured against it to detect
    /// that a newer animation has taken over.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Version and callback of the latest request; the Storyboard completion reads both when it
    /// fires, so a repeated request during a run updates what gets reported.
    /// </summary>
    private int _version;
    private NotchSpec? _target;
    private Models.IslandView _targetView;
    private Action<int>? _complete;
    private readonly FrameworkElement _stage;
    private readonly Image _outgoing;
    private readonly TranslateTransform _outgoingSlide;
    private TaskCompletionSource? _introCompletion;

    public NotchAnimationController(
        FrameworkElement owner,
        FrameworkElement host,
        NotchShape shape,
        ContentControl content,
        TranslateTransform slide,
        ScaleTransform scale,
        FrameworkElement navigation,
        TranslateTransform navigationSlide,
        Action regionChanged,
        FrameworkElement stage,
        Image outgoing,
        TranslateTransform outgoingSlide)
    {
        _owner = owner; _host = host; _shape = shape; _content = content; _slide = slide; _scale = scale;
        _navigation = navigation;
        _navigationSlide = navigationSlide;
        _regionChanged = regionChanged;
        _stage = stage;
        _outgoing = outgoing;
        _outgoingSlide = outgoingSlide;
    }

    /// <summary>
    /// Idle and Peek are the collapsed views; every other view counts as expanded and shows the
    /// navigation bar.
    /// </summary>
    private static bool Expanded(Models.IslandView view) => view is not (Models.IslandView.Idle or Models.IslandView.Peek);

    public void Transition(NotchSpec spec, Models.NotchTransition transition, Func<object> view, Action<int> complete)
    {
        // A repeat of the current target keeps any running Storyboard and only swaps in the new
        // version and callback. If nothing is running, it snaps to the final state and completes
        // at once.
        if (Infrastructure.MotionPolicy.Enabled && _target == spec && _targetView == transition.View && _content.Content is not null)
        {
            _version = transition.Version;
            _complete = complete;
            if (_storyboard is null)
            {
                SetFinal(spec);
                _complete = null;
                complete(transition.Version);
            }
            return;
        }
        var previousView = _targetView;
        // A peer transition moves between two expanded views; it uses shorter timings, a sideways
        // slide, and leaves the corner radius and navigation bar alone.
        var peerTransition = Expanded(previousView) && Expanded(transition.View);
        // Direction follows the enum order of the views, so moving to a later view slides content
        // in from the right.
        var direction = transition.View >= previousView ? 1 : -1;
        // Cancel also sets _target to null and bumps _generation, so the generation captured below
        // belongs to this request alone.
        Cancel();
        // Any regular transition brings the edge element back fully into view.
        if (_edgeElement is not null)
        {
            ((TranslateTransform)_edgeElement.RenderTransform).Y = 0;
            _edgeElement.Opacity = 1;
        }
        _target = spec;
        _targetView = transition.View;
        _version = transition.Version;
        _complete = complete;
        var generation = _generation;

        // With motion off, or before the owner is loaded, the target state is applied directly and
        // completion is synchronous.
        if (!Infrastructure.MotionPolicy.Enabled || !_owner.IsLoaded)
        {
            SetFinal(spec);
            _content.Content = view();
            _complete = null;
            complete(transition.Version);
            return;
        }

        var isIdle = transition.View == Models.IslandView.Idle;
        var isExpanded = Expanded(transition.View);
        var navigationWasVisible = _navigation.Visibility == Visibility.Visible && _navigation.Opacity > 0.01;
        // The old content is frozen into a bitmap so it can fade out while the live control
        // already holds the new view. If capture fails, the outgoing image stays invisible and
        // only the incoming fade plays.
        var outgoingImage = CaptureContent();
        _outgoing.Source = outgoingImage;
        _outgoing.Width = _stage.ActualWidth;
        _outgoing.Height = _stage.ActualHeight;
        _outgoing.Opacity = outgoingImage is null ? 0 : 1;
        _outgoingSlide.X = _outgoingSlide.Y = 0;
        _content.Opacity = 0;
        _slide.X = _slide.Y = 0; _scale.ScaleX = _scale.ScaleY = 1;
        // Layout runs here so the new content is measured before any animation starts.
        _content.Content = view(); _owner.UpdateLayout();
        var sb = new Storyboard();
        _storyboard = sb;
        var shapeDuration = peerTransition ? 280.0 : 330.0;
        // Sizes that already match within 0.1 are not animated. Collapsing to Idle delays the
        // width by 95 ms and the height by 65 ms, so the content fades out before the shape
        // shrinks.
        if (Math.Abs(_host.Width - spec.Width) > 0.1) Add(sb, _host, FrameworkElement.WidthProperty, _host.Width, spec.Width, isIdle ? 235 : shapeDuration, isIdle ? 95 : 0, true);
        if (Math.Abs(_host.Height - spec.Height) > 0.1) Add(sb, _host, FrameworkElement.HeightProperty, _host.Height, spec.Height, isIdle ? 245 : peerTransition ? 280 : 286, isIdle ? 65 : peerTransition ? 0 : 24, true);
        if (!peerTransition)
            Add(sb, _shape, NotchShape.CornerRadiusProperty, _shape.CornerRadius, spec.Radius, isIdle ? 245 : shapeDuration, isIdle ? 65 : 0, true);
        // A leftover top corner radius, such as the one the intro sets, is always brought back to
        // zero.
        if (_shape.TopCornerRadius > 0) Add(sb, _shape, NotchShape.TopCornerRadiusProperty, _shape.TopCornerRadius, 0, shapeDuration, 0, true);
        // Incoming content waits for the shape: idle fades in at 225 ms over 105 ms, peer views at
        // 15 ms over 180 ms, and the rest at 100 ms over 230 ms.
        var contentDelay = isIdle ? 225 : peerTransition ? 15 : 100;
        var contentDuration = isIdle ? 105 : peerTransition ? 180 : 230;
        Add(sb, _outgoing, UIElement.OpacityProperty, _outgoing.Opacity, 0, peerTransition ? 160 : 70, 0, false);
        // In a peer move with direction 1, the outgoing bitmap drifts to X = -8 while the new
        // content starts at X = +10 and settles at 0, so both move the same way.
        Add(sb, _outgoingSlide, TranslateTransform.XProperty, 0, peerTransition ? -direction * 8 : 0, peerTransition ? 180 : 70, 0, false);
        Add(sb, _outgoingSlide, TranslateTransform.YProperty, 0, isIdle ? -3 : 0, 70, 0, false);
        Add(sb, _content, UIElement.OpacityProperty, 0, 1, contentDuration, contentDelay, false);
        Add(sb, _slide, TranslateTransform.YProperty, isIdle ? 0 : peerTransition ? 0 : 6, 0, contentDuration, contentDelay, true);
        Add(sb, _slide, TranslateTransform.XProperty, peerTransition ? direction * 10 : 0, 0, contentDuration, contentDelay, true);
        if (peerTransition)
        {
            _navigation.Visibility = Visibility.Visible;
            _navigation.Opacity = 1;
            _navigationSlide.Y = 0;
            _navigation.IsHitTestVisible = true;
        }
        else if (isExpanded)
        {
            _navigation.Visibility = Visibility.Visible;
            // A navigation bar that was hidden starts transparent and 6 units low, then fades and
            // rises after a 140 ms delay; one already visible just settles with no delay.
            if (!navigationWasVisible)
            {
                _navigation.Opacity = 0;
                _navigationSlide.Y = 6;
            }
            Add(sb, _navigation, UIElement.OpacityProperty, _navigation.Opacity, 1, navigationWasVisible ? 140 : 170, navigationWasVisible ? 0 : 140, false);
            Add(sb, _navigationSlide, TranslateTransform.YProperty, _navigationSlide.Y, 0, 170, navigationWasVisible ? 0 : 140, true);
            // Hit testing keeps its previous state until 140 ms, so a bar that is still appearing
            // cannot take clicks.
            var hitTestVisibility = new BooleanAnimationUsingKeyFrames();
            hitTestVisibility.KeyFrames.Add(new DiscreteBooleanKeyFrame(navigationWasVisible, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            hitTestVisibility.KeyFrames.Add(new DiscreteBooleanKeyFrame(true, KeyTime.FromTimeSpan(Infrastructure.MotionPolicy.Duration(140))));
            Storyboard.SetTarget(hitTestVisibility, _navigation);
            Storyboard.SetTargetProperty(hitTestVisibility, new PropertyPath(UIElement.IsHitTestVisibleProperty));
            sb.Children.Add(hitTestVisibility);
        }
        else
        {
            _navigation.IsHitTestVisible = false;
            // When the view collapses, the bar fades out over 85 ms and is then collapsed, and the
            // hit region is recomputed. The generation check keeps a stale fade from collapsing a
            // bar that a newer transition needs.
            var navigationFadeOut = Add(sb, _navigation, UIElement.OpacityProperty, _navigation.Opacity, 0, 85, 0, false);
            Add(sb, _navigationSlide, TranslateTransform.YProperty, _navigationSlide.Y, -3, 85, 0, false);
            navigationFadeOut.Completed += (_, _) =>
            {
                if (generation != _generation) return;
                _navigation.Visibility = Visibility.Collapsed;
                _regionChanged();
            };
        }
        if (isIdle) Add(sb, _shape, NotchShape.EdgeOpacityProperty, _shape.EdgeOpacity, 0.04, 150, 0, false);
        else if (!peerTransition)
        {
            // For non-peer changes the edge brightens to 0.26 at 110 ms and settles at 0.10 by 330
            // ms, the resting value that SetFinal also uses for expanded views.
            var edge = new DoubleAnimationUsingKeyFrames();
            edge.KeyFrames.Add(new LinearDoubleKeyFrame(_shape.EdgeOpacity, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            edge.KeyFrames.Add(new SplineDoubleKeyFrame(peerTransition ? .16 : .26, KeyTime.FromTimeSpan(Infrastructure.MotionPolicy.Duration(110)), new KeySpline(.2, .7, .2, 1)));
            edge.KeyFrames.Add(new SplineDoubleKeyFrame(.10, KeyTime.FromTimeSpan(Infrastructure.MotionPolicy.Duration(330)), new KeySpline(.2, .7, .2, 1)));
            Storyboard.SetTarget(edge, _shape); Storyboard.SetTargetProperty(edge, new PropertyPath(NotchShape.EdgeOpacityProperty)); sb.Children.Add(edge);
        }
        sb.Completed += (_, _) =>
        {
            if (generation != _generation) return;
            // Removing the Storyboard releases the animated values before SetFinal writes the
            // exact base values; the callback is read now, so a repeat request made during the run
            // is the one invoked.
            sb.Remove(_owner); _storyboard = null; SetFinal(spec);
            var done = _complete; var doneVersion = _version;
            _complete = null;
            done?.Invoke(doneVersion);
        };
        // The Storyboard must be controllable for Remove in the Completed handler and in Cancel to
        // work.
        try { sb.Begin(_owner, HandoffBehavior.SnapshotAndReplace, true); }
        catch (Exception error)
        {
            // If the Storyboard cannot begin, the target state and new view are applied directly
            // and completion is reported, so callers are never left waiting.
            Cancel();
            SetFinal(spec);
            _content.Content = view();
            complete(transition.Version);
            Infrastructure.Log.Write("Notch animation recovered to target state.", error);
        }
    }

    /// <summary>
    /// Durations and begin times pass through MotionPolicy.Duration. A transform cannot be a
    /// Storyboard target on its own, so it is reached through its owning element. This expects the
    /// content RenderTransform to be a TransformGroup with the scale at index 0 and the slide at
    /// index 1, and the outgoing and navigation RenderTransforms to be their TranslateTransforms
    /// directly. The animation is returned so callers can attach Completed handlers.
    /// </summary>
    private DoubleAnimation Add(Storyboard sb, DependencyObject target, DependencyProperty property, double from, double to, double duration, double begin = 0, bool shapeEase = false)
    {
        var animation = new DoubleAnimation(from, to, Infrastructure.MotionPolicy.Duration(duration)) { BeginTime = Infrastructure.MotionPolicy.Duration(begin), EasingFunction = shapeEase ? new QuinticEase { EasingMode = EasingMode.EaseOut } : new CubicEase { EasingMode = EasingMode.EaseOut } };
        var path = new PropertyPath(property);
        if (target == _slide || target == _scale)
        {
            var index = target == _scale ? 0 : 1;
            target = _content;
            path = new PropertyPath($"(0).(1)[{index}].(2)", UIElement.RenderTransformProperty, TransformGroup.ChildrenProperty, property);
        }
        else if (target == _outgoingSlide || target == _navigationSlide)
        {
            target = target == _outgoingSlide ? _outgoing : _navigation;
            path = new PropertyPath("(0).(1)", UIElement.RenderTransformProperty, property);
        }
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, path);
        sb.Children.Add(animation);
        return animation;
    }

    /// <summary>
    /// Writes the resting state for a spec; the edge opacity and navigation state come from
    /// _targetView, so that must be set before this is called.
    /// </summary>
    private void SetFinal(NotchSpec spec)
    {
        _shape.Opacity = 1; _host.Width = spec.Width; _host.Height = spec.Height; _shape.CornerRadius = spec.Radius;
        _shape.EarRadius = 0;
        _shape.TopCornerRadius = 0;
        _shape.EdgeOpacity = _targetView == Models.IslandView.Idle ? .04 : .10;
        _content.Opacity = 1;
        _slide.X = _slide.Y = 0; _scale.ScaleX = _scale.ScaleY = 1;
        _outgoing.Source = null;
        _outgoing.Opacity = 0;
        _outgoingSlide.X = _outgoingSlide.Y = 0;
        var expanded = Expanded(_targetView);
        _navigation.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        _navigation.Opacity = expanded ? 1 : 0;
        _navigation.IsHitTestVisible = expanded;
        _navigationSlide.Y = 0;
    }

    public void Cancel()
    {
        _shape.Opacity = 1;
        _generation++;
        _target = null;
        _complete = null;
        _introCompletion?.TrySetCanceled();
        _introCompletion = null;
        if (_storyboard is null) return;
        // Completion normally removes the clock. Snapshot synchronously
        // otherwise, so a quick newer transition cannot leave Height, content
        // or shape properties owned by the previous clock.
        var captured = (Width: _host.Width, Height: _host.Height, CornerRadius: _shape.CornerRadius, TopCornerRadius: _shape.TopCornerRadius, EdgeOpacity: _shape.EdgeOpacity,
            ContentOpacity: _content.Opacity, SlideX: _slide.X, SlideY: _slide.Y, ScaleX: _scale.ScaleX, ScaleY: _scale.ScaleY,
            OutgoingOpacity: _outgoing.Opacity, OutgoingX: _outgoingSlide.X, OutgoingY: _outgoingSlide.Y,
            NavigationOpacity: _navigation.Opacity, NavigationY: _navigationSlide.Y, NavigationHitTest: _navigation.IsHitTestVisible,
            EdgeY: (_edgeElement?.RenderTransform as TranslateTransform)?.Y ?? 0,
            EdgeElementOpacity: _edgeElement?.Opacity ?? 1);
        // Removing the clock reverts each property to its base value, so the captured in-flight
        // values are written back as base values to avoid a visible jump.
        _storyboard.Remove(_owner);
        _storyboard = null;
        if (_edgeElement is not null)
        {
            ((TranslateTransform)_edgeElement.RenderTransform).Y = captured.EdgeY;
            _edgeElement.Opacity = captured.EdgeElementOpacity;
        }
        _host.Width = captured.Width; _host.Height = captured.Height;
        _shape.CornerRadius = captured.CornerRadius; _shape.TopCornerRadius = captured.TopCornerRadius; _shape.EdgeOpacity = captured.EdgeOpacity;
        _content.Opacity = captured.ContentOpacity; _slide.X = captured.SlideX; _slide.Y = captured.SlideY; _scale.ScaleX = captured.ScaleX; _scale.ScaleY = captured.ScaleY;
        _outgoing.Opacity = captured.OutgoingOpacity;
        _outgoingSlide.X = captured.OutgoingX; _outgoingSlide.Y = captured.OutgoingY;
        _navigation.Opacity = captured.NavigationOpacity;
        _navigationSlide.Y = captured.NavigationY;
        _navigation.IsHitTestVisible = captured.NavigationHitTest;
    }

    /// <summary>
    /// Returns null for an empty or zero-sized stage. The bitmap uses device pixels: a 200 by 40
    /// stage at scale 1.5 renders at 300 by 60, and it is frozen so it can be used as an image
    /// source.
    /// </summary>
    private ImageSource? CaptureContent()
    {
        if (_stage.ActualWidth < 1 || _stage.ActualHeight < 1 || _content.Content is null) return null;
        try
        {
            var dpi = VisualTreeHelper.GetDpi(_stage);
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(_stage.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(_stage.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(_stage); bitmap.Freeze();
            return bitmap;
        }
        catch (Exception error)
        {
            Infrastructure.Log.Write("Content transition capture unavailable; using the live content fade.", error);
            return null;
        }
    }

    /// <summary>
    /// Returns an already completed task, with no state changed beyond the Cancel call, when the
    /// owner is not a Window or motion is off. A later Cancel cancels the returned task.
    /// </summary>
    public Task PlayStartupAsync(FrameworkElement welcome, object idle, double centerTop, double dockTop)
    {
        Cancel();
        if (_owner is not Window window || !Infrastructure.MotionPolicy.Enabled) return Task.CompletedTask;
        var generation = _generation;
        // Continuations run asynchronously, so awaiting code never runs inside the Completed
        // handler or inside Cancel.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _introCompletion = completion;
        _targetView = Models.IslandView.Idle;
        _host.Width = 260; _host.Height = 238;
        _shape.CornerRadius = _shape.TopCornerRadius = 0;
        // The shape stays hidden for the whole intro; SetFinal restores its opacity when the intro
        // swaps to idle.
        _shape.Opacity = 0;
        _outgoing.Source = null;
        _outgoing.Opacity = 0;
        _content.Content = welcome; _content.Opacity = 0; _scale.ScaleX = _scale.ScaleY = 1;
        _navigation.Visibility = Visibility.Collapsed;
        _navigation.IsHitTestVisible = false;
        window.Top = centerTop;
        window.Opacity = 1;
        _owner.UpdateLayout();
        _regionChanged();
        var sb = new Storyboard();
        _storyboard = sb;
        Add(sb, _content, UIElement.OpacityProperty, 0, 1, 180, 20, false);
        // Timeline: the welcome content fades in from 20 ms, fades out over 150 ms starting at
        // logoEnd, and the idle content fades in from logoEnd + 170. A 2000 ms logo would
        // therefore fade out from 2000 to 2150 ms, with idle fading in from 2170 to 2350 ms.
        var logoEnd = AnimatedLogo.Duration.TotalMilliseconds;
        Add(sb, _content, UIElement.OpacityProperty, 1, 0, 150, logoEnd, false).Completed += (_, _) =>
        {
            // At the midpoint of the swap the window moves to its docked position and the idle
            // content is applied while still transparent.
            if (generation != _generation) return;
            window.Top = dockTop;
            _target = new NotchSpec(198, 34, 12);
            SetFinal(_target.Value);
            _content.Content = idle; _content.Opacity = 0;
            _regionChanged();
        };
        Add(sb, _content, UIElement.OpacityProperty, 0, 1, 180, logoEnd + 170, false);
        sb.Completed += (_, _) =>
        {
            if (generation != _generation) return;
            sb.Remove(_owner); _storyboard = null; _introCompletion = null;
            // Completion reapplies the docked idle state, because the generation check may have
            // skipped the midpoint handler only if a newer run took over.
            window.Top = dockTop; _target = new NotchSpec(198, 34, 12); SetFinal(_target.Value); _regionChanged();
            completion.TrySetResult();
        };
        try { sb.Begin(_owner, HandoffBehavior.SnapshotAndReplace, true); }
        catch
        {
            // A failed start still leaves the window docked and idle before the exception is
            // passed on to the caller.
            Cancel(); window.Top = dockTop; _content.Content = idle; SetFinal(new NotchSpec(198, 34, 12)); _regionChanged(); throw;
        }
        return completion.Task;
    }

    public void Dispose() => Cancel();

    /// <summary>
    /// The element RenderTransform must be a TranslateTransform, since both Cancel and the edge
    /// motion cast it.
    /// </summary>
    private FrameworkElement? _edgeElement;
    public void SetEdgeElement(FrameworkElement element) => _edgeElement = element;

    public void TransitionEdge(bool hidden, Models.NotchTransition transition, bool indicator, Action<int> complete)
    {
        // A content transition still running is settled at its target instead of being frozen
        // mid-state by Cancel.
        var running = _storyboard is not null ? _target : null;
        Cancel();
        if (running is not null) SetFinal(running.Value);
        if (_edgeElement is null)
        {
            complete(transition.Version);
            return;
        }

        var element = _edgeElement;
        var transform = (TranslateTransform)element.RenderTransform;
        // Hidden moves the element up by 34; with the indicator it moves by 32 and stays at 0.65
        // opacity, leaving a visible sliver.
        var target = hidden ? -34 + (indicator ? 2 : 0) : 0;
        var targetOpacity = hidden ? (indicator ? .65 : 0) : 1;
        if (!Infrastructure.MotionPolicy.Enabled)
        {
            transform.Y = target;
            element.Opacity = targetOpacity;
            _regionChanged();
            complete(transition.Version);
            return;
        }
        var generation = _generation;
        var sb = new Storyboard();
        _storyboard = sb;
        var motion = new DoubleAnimation(transform.Y, target, Infrastructure.MotionPolicy.Duration(hidden ? 260 : 240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(motion, element);
        Storyboard.SetTargetProperty(motion, new PropertyPath("(0).(1)", UIElement.RenderTransformProperty, TranslateTransform.YProperty));
        // The hit region follows the sliding element, so it is recomputed on every tick instead of
        // only at the end.
        motion.CurrentTimeInvalidated += (_, _) => _regionChanged();
        sb.Children.Add(motion);
        Add(sb, element, UIElement.OpacityProperty, element.Opacity, targetOpacity, hidden ? 260 : 240, 0);
        sb.Completed += (_, _) =>
        {
            // Completion pins the exact target values after removing the Storyboard, then
            // refreshes the region and reports the version.
            if (generation != _generation) return;
            sb.Remove(_owner);
            _storyboard = null;
            transform.Y = target;
            element.Opacity = targetOpacity;
            _regionChanged();
            complete(transition.Version);
        };
        try { sb.Begin(_owner, HandoffBehavior.SnapshotAndReplace, true); }
        catch (Exception error)
        {
            Cancel();
            transform.Y = target;
            element.Opacity = targetOpacity;
            _regionChanged();
            complete(transition.Version);
            Infrastructure.Log.Write("Edge motion recovered.", error);
        }
    }
}
