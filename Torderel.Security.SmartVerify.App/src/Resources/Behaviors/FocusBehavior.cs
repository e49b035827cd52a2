/*
 * Attached property that, when set on a control, moves keyboard focus away from that control in
 * the chosen direction once it has loaded and again each time its enabled state flips. The work
 * happens in the change callback, so the value must be set from XAML or code to take effect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Torderel.Security.SmartVerify.App.Resources.Behaviors
{
    public static class FocusBehavior
    {
        public static readonly DependencyProperty FocusNavigationDirectionProperty = DependencyProperty.RegisterAttached(
            "FocusNavigationDirection", typeof(FocusNavigationDirection),
            typeof(FocusBehavior), new PropertyMetadata(FocusNavigationDirection.Next,
                OnFocusNavigationDirectionChanged));

        public static FocusNavigationDirection GetFocusNavigationDirection(Control control)
        {
            return (FocusNavigationDirection)control.GetValue(FocusNavigationDirectionProperty);
        }

        public static void SetFocusNavigationDirection(Control control, FocusNavigationDirection direction)
        {
            control.SetValue(FocusNavigationDirectionProperty, direction);
        }

        private static void OnFocusNavigationDirectionChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // WPF raises this callback only when the value actually changes, so setting the
            // default Next gives no handlers. Each handler captures the direction that was current
            // at the time of the change.
            if (obj is Control control && args.NewValue is FocusNavigationDirection direction)
            {
                control.Loaded += (sender, e) => { control.MoveFocus(new TraversalRequest(direction)); };

                control.IsEnabledChanged += (sender, eventArgs) => { control.MoveFocus(new TraversalRequest(direction)); };
            }
        }
    }
}
