/*
 * Adds two per-element effects that only act while the system's client-area animation setting is
 * on. One is a fade and short upward slide each time a page becomes visible; the other is eased
 * wheel scrolling for a ScrollViewer. Each call keeps its state in closures over the element, so
 * every wired element animates independently.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PeldaRo
{
    // Shared page entry and wheel motion; reveals ease out while input
    // accumulates instantly and clamps at the ScrollViewer bounds.
    static class Motion
    {
        static bool Enabled { get { return SystemParameters.ClientAreaAnimation; } }

        internal static void EaseIn(FrameworkElement page)
        {
            if (page == null) return;
            var shift = new TranslateTransform();
            // Only a page with no transform of its own gets the slide; a page that already has one
            // is left without the entry effect.
            if (page.RenderTransform == null || page.RenderTransform == Transform.Identity)
                page.RenderTransform = shift;
            else return;
            page.IsVisibleChanged += delegate(object sender, DependencyPropertyChangedEventArgs e)
            {
                // Runs on every show, not just the first, so returning to a page replays the
                // entry.
                if (!(bool)e.NewValue || !Enabled) return;
                var curve = new System.Windows.Media.Animation.CubicEase{ EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
                page.BeginAnimation(System.Windows.UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(170)){ EasingFunction = curve });
                shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, System.TimeSpan.FromMilliseconds(220)){ EasingFunction = curve });
            };
        }

        internal static void SmoothScroll(ScrollViewer view)
        {
            if (view == null) return;
            double target = 0;
            bool running = false;
            EventHandler step = null;
            step = delegate
            {
                double current = view.VerticalOffset;
                // Moves 24% of the remaining distance each frame; from 0 toward 100 the offsets go
                // 24, 42.24, 56.10 and so on. It snaps to the target once within half a pixel, or
                // at once if the view is hidden, and then unhooks itself.
                double next = current + (target - current) * 0.24;
                if (Math.Abs(target - next) < 0.5 || !view.IsVisible)
                {
                    next = target;
                    System.Windows.Media.CompositionTarget.Rendering -= step;
                    running = false;
                }
                view.ScrollToVerticalOffset(next);
            };
            view.PreviewMouseWheel += delegate(object sender, MouseWheelEventArgs e)
            {
                if (e.Handled || !Enabled || (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
                if (view.ScrollableHeight <= 0) return;
                // Walks from the wheel's source up to this view and yields to any nested
                // ScrollViewer that can scroll itself. It also gives up on a non-visual element,
                // since the visual parent walk cannot continue from it.
                for (DependencyObject source = e.OriginalSource as DependencyObject; source != null && source != view; source = VisualTreeHelper.GetParent(source))
                {
                    var nested = source as ScrollViewer;
                    if (nested != null && nested.ScrollableHeight > 0) return;
                    if (!(source is Visual)) return;
                }
                // A new gesture starts from the current offset, while notches during an animation
                // add to the pending target so fast wheeling accumulates. A 120 delta notch moves
                // 74.4 pixels, clamped to 0..ScrollableHeight.
                if (!running) target = view.VerticalOffset;
                target = Math.Max(0, Math.Min(view.ScrollableHeight, target - e.Delta * 0.62));
                if (!running)
                {
                    running = true;
                    System.Windows.Media.CompositionTarget.Rendering += step;
                }
                e.Handled = true;
            };
        }
    }
}
