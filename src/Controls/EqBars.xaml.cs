/*
 * Runs a looping equalizer storyboard only while the control is loaded, visible and motion is
 * enabled. Every trigger funnels into UpdateAnimation, which tears down the running copy and
 * starts a fresh clone when allowed. The triggers are loading, visibility, motion-policy changes
 * and system parameter changes.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Meldevio.Controls;

public partial class EqBars : System.Windows.Controls.UserControl
{
    private Storyboard? _active;  // cached per instance so Stop() never reaches into the shared resource instance

    public EqBars()
    {
        InitializeComponent();
        // A continuous animation must never survive being off-screen: it would
        // pin CPU, the render thread and dirty frames. UpdateAnimation handles
        // visibility, Loaded/Unloaded and MotionPolicy; system parameter
        // changes re-evaluate it as well.
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => StopAnimation();
        IsVisibleChanged += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => SystemParameters.StaticPropertyChanged -= OnSystemChanged;
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a control that is loaded again from ending up with two
            // subscriptions.
            SystemParameters.StaticPropertyChanged -= OnSystemChanged;
            SystemParameters.StaticPropertyChanged += OnSystemChanged;
        };
        Loaded += (_, _) =>
        {
            Meldevio.Infrastructure.MotionPolicy.Changed -= UpdateAnimation;
            Meldevio.Infrastructure.MotionPolicy.Changed += UpdateAnimation;
        };
        Unloaded += (_, _) => Meldevio.Infrastructure.MotionPolicy.Changed -= UpdateAnimation;
    }

    /// <summary>
    /// The handler queues UpdateAnimation on the control's dispatcher instead of running it inside
    /// the static event.
    /// </summary>
    private void OnSystemChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(UpdateAnimation));

    private void StopAnimation()
    {
        _active?.Remove(this);
        _active = null;
    }

    private void UpdateAnimation()
    {
        StopAnimation();
        if (!IsLoaded || !IsVisible || !Meldevio.Infrastructure.MotionPolicy.Enabled) return;
        // A clone lets each instance apply its own SpeedRatio and be removed without touching the
        // shared resource.
        _active = ((Storyboard)FindResource("EqStoryboard")).Clone();
        _active.SpeedRatio = Meldevio.Infrastructure.MotionPolicy.Speed;
        // Starting it as controllable is what lets Remove(this) in StopAnimation tear it down
        // later.
        _active.Begin(this, true);
    }
}
