/*
 * Plays enter and remove animations on item cards that the ItemsControl has already created. Enter
 * runs once per item, guarded by HasPresented. RemoveAsync finds each item's container, searches
 * it for the card, and returns a task that finishes when every removal does. Each running
 * animation stores a cleanup action keyed by item Id, so a newer animation of the same item, token
 * cancellation, motion being switched off, and Dispose all end it the same way: transforms and
 * opacity are reset and the task completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Meldevio.Infrastructure;
using Meldevio.Models;
using Meldevio.Services;

namespace Meldevio.Controls;

/// <summary>
/// View-local presenter for shelf item enter and remove motion. It animates
/// already-created item containers and completes cleanup also after cancellation.
/// </summary>
public sealed class ShelfMotionController : IShelfMotionPresenter, IDisposable
{
    private readonly FrameworkElement _owner;
    private readonly ItemsControl _items;
    /// <summary>
    /// Holds at most one pending cleanup per item Id. Each cleanup removes its own entry when it
    /// runs.
    /// </summary>
    private readonly Dictionary<Guid, Action> _complete = new();
    private bool _disposed;

    public ShelfMotionController(FrameworkElement owner, ItemsControl items)
    {
        _owner = owner;
        _items = items;
        MotionPolicy.Changed += MotionChanged;
    }

    public void Enter(FrameworkElement card, ShelfItem item)
    {
        // The flag is set before animating, so a card re-attached for an item already shown, or
        // one being removed, does not replay the entrance.
        if (item.HasPresented || item.IsRemoving) return;
        item.HasPresented = true;
        _ = AnimateAsync(card, removing: false, delay: 0, CancellationToken.None);
    }

    public Task RemoveAsync(
        IReadOnlyList<ShelfItem> items, bool stagger, CancellationToken token)
    {
        var tasks = new List<Task>();
        for (int i = 0; i < items.Count; i++)
        {
            // Items with no generated container, or whose container holds no card, are skipped and
            // not awaited. An empty list yields an already completed task.
            var container = _items.ItemContainerGenerator.ContainerFromItem(items[i]);
            // With stagger on, card i starts after i * 32 ms, so the third card waits 64, before
            // MotionPolicy.Duration scaling.
            if (container is not null && FindCard(container) is { } card)
                tasks.Add(AnimateAsync(card, removing: true,
                    stagger ? i * 32 : 0, token));
        }
        return Task.WhenAll(tasks);
    }

    private static FrameworkElement? FindCard(DependencyObject parent)
    {
        // A depth-first search returns the first Border whose DataContext is a ShelfItem.
        if (parent is Border { DataContext: ShelfItem }) return (FrameworkElement)parent;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (FindCard(VisualTreeHelper.GetChild(parent, i)) is { } card) return card;
        return null;
    }

    private Task AnimateAsync(
        FrameworkElement card, bool removing, double delay, CancellationToken token)
    {
        if (card.DataContext is not ShelfItem item) return Task.CompletedTask;
        // A still-running animation for this item is finished first, snapping its card to that
        // animation's end state.
        if (_complete.Remove(item.Id, out var oldComplete)) oldComplete();

        // When disposed, hidden, or with motion disabled, no animation runs and a completed task
        // is returned at once.
        if (_disposed || !card.IsVisible || !MotionPolicy.Enabled)
            return Task.CompletedTask;

        var group = new TransformGroup();
        var scale = new ScaleTransform(1, 1);
        var slide = new TranslateTransform(0, 0);
        group.Children.Add(scale); group.Children.Add(slide);
        // Any existing RenderTransform on the card is replaced by this scale-then-translate group.
        card.RenderTransform = group;

        var sb = new Storyboard();
        void AddAnimation(DependencyObject target, DependencyProperty property,
            double from, double to)
        {
            var animation = new DoubleAnimation(from, to,
                    MotionPolicy.Duration(removing ? 210 : 170))
            {
                BeginTime = MotionPolicy.Duration(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var path = new PropertyPath(property);
            // The transforms are not targeted directly. The path addresses
            // RenderTransform.Children[index] on the card, where index 0 is the scale and 1 the
            // slide, matching the order they were added.
            if (target == scale || target == slide)
            {
                int index = target == scale ? 0 : 1;
                target = card;
                path = new PropertyPath($"(0).(1)[{index}].(2)",
                    UIElement.RenderTransformProperty,
                    TransformGroup.ChildrenProperty, property);
            }
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, path);
            sb.Children.Add(animation);
        }

        // Entering fades from 0 to 1 and rises 4 pixels into place over 170 ms. Removing fades
        // from the current opacity, shrinks to 0.96 and lifts 3 pixels over 210 ms.
        AddAnimation(card, UIElement.OpacityProperty,
            removing ? card.Opacity : 0, removing ? 0 : 1);
        AddAnimation(scale, ScaleTransform.ScaleXProperty,
            1, removing ? 0.96 : 1);
        AddAnimation(scale, ScaleTransform.ScaleYProperty,
            1, removing ? 0.96 : 1);
        AddAnimation(slide, TranslateTransform.YProperty,
            removing ? 0 : 4, removing ? -3 : 0);

        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Complete can be reached from the Completed event, the token, FinishAll or a newer
        // animation, so this flag makes it run only once.
        bool done = false;
        CancellationTokenRegistration registration = default;
        void Complete()
        {
            if (done) return;
            done = true;
            _complete.Remove(item.Id);
            // Removing the storyboard drops its held values so the local values set next take
            // effect.
            sb.Remove(_owner);
            card.Opacity = removing ? 0 : 1;
            scale.ScaleX = scale.ScaleY = 1;
            slide.Y = 0;
            registration.Dispose();
            completion.TrySetResult();
        }
        sb.Completed += (_, _) => Complete();
        // The cleanup is registered before Begin so a cancel or FinishAll during playback can
        // reach it.
        _complete[item.Id] = Complete;
        sb.Begin(_owner, HandoffBehavior.SnapshotAndReplace, isControllable: true);
        // The token callback may fire on any thread, so Complete is queued onto the owner's
        // dispatcher.
        registration = token.Register(() =>
            _owner.Dispatcher.BeginInvoke(Complete));
        return completion.Task;
    }

    private void MotionChanged()
    {
        // Only the switch to disabled matters. Turning motion back on leaves nothing to do.
        if (!MotionPolicy.Enabled) FinishAll();
    }

    private void FinishAll()
    {
        // The values are copied first because each Complete removes its own entry from the
        // dictionary.
        foreach (var complete in _complete.Values.ToArray()) complete();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        MotionPolicy.Changed -= MotionChanged;
        FinishAll();
    }
}
