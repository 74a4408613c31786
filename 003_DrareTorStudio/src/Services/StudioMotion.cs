/*
 * Runs short opacity and slide animations for WPF elements, and allows motion only when the
 * system's client-area animation setting is on and the DRARETOR_REDUCED_MOTION variable is not
 * "1". Setting OpacityTarget on an element attaches a private Feedback helper the first time. The
 * helper replaces any running MotionRun with a new one that animates from the current opacity to
 * the clamped target. MotionRun writes each final value first and then plays an animation over it
 * that does not hold its end value. When the animation completes or the run is disposed, the run
 * clears the animation and writes the final value again. While a run has live animations it counts
 * toward ActiveRunCount and disposes itself if a system setting change turns motion off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DrareTor.Studio.Services;

public static class StudioMotion
{
    /// <summary>
    /// The callback runs only when the value actually changes, so setting 0 on a fresh element,
    /// which already has the default 0.0, attaches no Feedback and animates nothing.
    /// </summary>
    public static readonly DependencyProperty OpacityTargetProperty = DependencyProperty.RegisterAttached(
        "OpacityTarget", typeof(double), typeof(StudioMotion),
        new PropertyMetadata(0.0, OpacityChanged));

    public static readonly DependencyProperty TimingProperty = DependencyProperty.RegisterAttached(
        "Timing", typeof(MotionToken), typeof(StudioMotion), new PropertyMetadata(MotionToken.Fast));

    /// <summary>
    /// Holds the one Feedback per element; it is private, so only OpacityChanged creates it.
    /// </summary>
    private static readonly DependencyProperty FeedbackProperty = DependencyProperty.RegisterAttached(
        "Feedback", typeof(Feedback), typeof(StudioMotion));

    public static Duration AmbientHalfCycle => new(TimeSpan.FromSeconds(12));
    internal static int ActiveRunCount { get; private set; }
    /// <summary>
    /// Read again on every access, so a change in settings applies to the next animation; only the
    /// exact string "1" turns reduced motion on, and "true" does not.
    /// </summary>
    internal static bool Enabled => AllowsMotion(
        SystemParameters.ClientAreaAnimation,
        string.Equals(Environment.GetEnvironmentVariable("DRARETOR_REDUCED_MOTION"), "1", StringComparison.Ordinal));
    internal static bool AllowsMotion(bool systemAnimations, bool reducedMotion) => systemAnimations && !reducedMotion;

    /// <summary>
    /// Any token not listed maps to 0 ms.
    /// </summary>
    internal static TimeSpan Duration(MotionToken token) => TimeSpan.FromMilliseconds(
        token switch
        {
            MotionToken.Fast => 100,
            MotionToken.Normal => 160,
            MotionToken.WindowEnter => 200,
            MotionToken.WindowExit => 120,
            _ => 0
        });

    public static double GetOpacityTarget(DependencyObject element) => (double)element.GetValue(OpacityTargetProperty);
    public static void SetOpacityTarget(DependencyObject element, double value) => element.SetValue(OpacityTargetProperty, value);
    public static MotionToken GetTiming(DependencyObject element) => (MotionToken)element.GetValue(TimingProperty);
    public static void SetTiming(DependencyObject element, MotionToken value) => element.SetValue(TimingProperty, value);

    private static void OpacityChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not FrameworkElement element) return;
        if (element.GetValue(FeedbackProperty) is not Feedback feedback)
        {
            feedback = new Feedback(element);
            element.SetValue(FeedbackProperty, feedback);
        }
        feedback.Update();
    }

    /// <summary>
    /// Suspended elements snap straight to their target without animating until their next Loaded
    /// event clears the flag.
    /// </summary>
    internal static void StopTree(DependencyObject root)
    {
        (root.GetValue(FeedbackProperty) as Feedback)?.Suspend();
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            StopTree(VisualTreeHelper.GetChild(root, index));
    }

    internal static MotionRun Enter(FrameworkElement body, bool horizontal)
    {
        // The content starts 8 px to the right or 7 px lower and slides back to 0; any existing
        // RenderTransform on the body is replaced.
        var transform = new TranslateTransform(horizontal ? 8 : 0, horizontal ? 0 : 7);
        body.RenderTransform = transform;
        var run = new MotionRun();
        // The caller owns the returned run and disposes it to cut the entrance short, which snaps
        // opacity to 1 and the offset to 0.
        run.Add(body, UIElement.OpacityProperty, body.Opacity, 1, MotionToken.WindowEnter, true);
        run.Add(transform, horizontal ? TranslateTransform.XProperty : TranslateTransform.YProperty, horizontal ? 8 : 7, 0, MotionToken.WindowEnter, true);
        return run;
    }

    private sealed class Feedback
    {
        private readonly FrameworkElement _element;
        private MotionRun? _run;
        private bool _suspended;

        internal Feedback(FrameworkElement element)
        {
            _element = element;
            element.Unloaded += Unloaded;
            element.Loaded += Loaded;
        }

        internal void Update()
        {
            // The opacity is read before Stop because disposing the old run writes its final
            // value; a fade interrupted at 0.4 therefore resumes from 0.4 rather than jumping.
            var from = _element.Opacity;
            Stop();
            var target = Math.Clamp(GetOpacityTarget(_element), 0, 1);
            // Unloaded, suspended or motion-disabled elements take the target at once with no run.
            if (!_element.IsLoaded || _suspended || !Enabled)
            {
                _element.SetCurrentValue(UIElement.OpacityProperty, target);
                return;
            }
            _run = new MotionRun();
            _run.Add(_element, UIElement.OpacityProperty, from, target, GetTiming(_element));
        }

        internal void Stop()
        {
            _run?.Dispose();
            _run = null;
        }

        internal void Suspend()
        {
            _suspended = true;
            Stop();
        }

        private void Unloaded(object sender, RoutedEventArgs args) => Stop();

        private void Loaded(object sender, RoutedEventArgs args)
        {
            _suspended = false;
            _element.SetCurrentValue(UIElement.OpacityProperty, Math.Clamp(GetOpacityTarget(_element), 0, 1));
        }
    }

    internal sealed class MotionRun : IDisposable
    {
        private readonly List<(DependencyObject Target, DependencyProperty Property, double Value, DoubleAnimation Animation, EventHandler Completed)> _entries = [];
        private bool _subscribed;
        private Dispatcher? _dispatcher;

        internal void Add(
            DependencyObject target,
            DependencyProperty property,
            double from,
            double to,
            MotionToken timing,
            bool easeOut = false)
        {
            // The final value is written before animating so that it remains when
            // FillBehavior.Stop releases the animation; when motion is off or the distance is
            // under 0.001, this write is the only effect.
            target.SetCurrentValue(property, to);
            if (!Enabled || Math.Abs(from - to) < 0.001) return;
            var animation = new DoubleAnimation(from, to, new Duration(Duration(timing)))
            {
                EasingFunction = new CubicEase { EasingMode = easeOut ? EasingMode.EaseOut : EasingMode.EaseInOut },
                FillBehavior = FillBehavior.Stop
            };
            // The handler is kept in the entry so Complete and Dispose can detach it.
            EventHandler completed = (_, _) => Complete(target, property, animation);
            _entries.Add((target, property, to, animation, completed));
            animation.Completed += completed;
            // Only the first animated entry subscribes, and the dispatcher of that entry's target
            // is used for the rest of the run.
            if (!_subscribed)
            {
                _dispatcher = target.Dispatcher;
                _subscribed = true;
                ActiveRunCount++;
                SystemParameters.StaticPropertyChanged += SystemChanged;
            }
            Begin(target, property, animation);
        }

        private void Complete(DependencyObject target, DependencyProperty property, DoubleAnimation animation)
        {
            // Entries are matched by animation reference; if Dispose has already removed the
            // entry, there is nothing to do.
            var index = _entries.FindIndex(entry => entry.Animation == animation);
            if (index < 0) return;
            var entry = _entries[index];
            animation.Completed -= entry.Completed;
            Begin(target, property, null);
            target.SetCurrentValue(property, entry.Value);
            _entries.RemoveAt(index);
            if (_entries.Count == 0) Unsubscribe();
        }

        private void SystemChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(SystemParameters.ClientAreaAnimation)) return;
            // StaticPropertyChanged may arrive on another thread, so the check is posted to the
            // run's dispatcher unless that dispatcher is shutting down.
            if (_dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            {
                if (!dispatcher.HasShutdownStarted)
                    dispatcher.BeginInvoke(() =>
                    {
                        if (!Enabled) Dispose();
                    });
                return;
            }
            if (!Enabled) Dispose();
        }

        private void Unsubscribe()
        {
            if (!_subscribed) return;
            SystemParameters.StaticPropertyChanged -= SystemChanged;
            _subscribed = false;
            ActiveRunCount--;
        }

        /// <summary>
        /// Every remaining entry snaps to its final value; repeated calls are harmless because
        /// Unsubscribe checks _subscribed.
        /// </summary>
        public void Dispose()
        {
            foreach (var (target, property, value, animation, completed) in _entries)
            {
                animation.Completed -= completed;
                Begin(target, property, null);
                target.SetCurrentValue(property, value);
            }
            _entries.Clear();
            Unsubscribe();
        }

        /// <summary>
        /// Passing null removes the property's animation; targets that are neither UIElement nor
        /// Animatable are ignored.
        /// </summary>
        private static void Begin(DependencyObject target, DependencyProperty property, AnimationTimeline? animation)
        {
            switch (target)
            {
                case UIElement element:
                    element.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
                    break;
                case Animatable animatable:
                    animatable.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
                    break;
            }
        }
    }
}
