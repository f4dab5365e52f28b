// Stand-in for MahApps.Metro's ToggleSwitch: the package is not served.
// The members the repository uses: IsOn, the Toggled routed event and Content (the label).
// Its default look is the style in Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// An on/off switch with a label (<see cref="ContentControl.Content"/>). A click or the Space
    /// key flips <see cref="IsOn"/>; every change of <see cref="IsOn"/>, from the user, a binding or
    /// code, raises <see cref="Toggled"/>.
    /// </summary>
    public class ToggleSwitch : ContentControl
    {
        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
            nameof(IsOn), typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOnChanged));

        public static readonly RoutedEvent ToggledEvent = EventManager.RegisterRoutedEvent(
            nameof(Toggled), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ToggleSwitch));

        static ToggleSwitch()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
        }

        /// <summary>Whether the switch is on.</summary>
        public bool IsOn
        {
            get => (bool)GetValue(IsOnProperty);
            set => SetValue(IsOnProperty, value);
        }

        /// <summary>Raised after every change of <see cref="IsOn"/>.</summary>
        public event RoutedEventHandler Toggled
        {
            add => AddHandler(ToggledEvent, value);
            remove => RemoveHandler(ToggledEvent, value);
        }

        private static void OnIsOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var toggle = (ToggleSwitch)d;
            toggle.RaiseEvent(new RoutedEventArgs(ToggledEvent, toggle));
        }

        /// <summary>Flips <see cref="IsOn"/> as a user's click does; bindings on it keep working.</summary>
        private void Flip()
        {
            SetCurrentValue(IsOnProperty, !IsOn);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Handled)
            {
                return;
            }

            Focus();
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!IsMouseCaptured)
            {
                return;
            }

            ReleaseMouseCapture();
            e.Handled = true;
            // A press that is dragged off the switch and released elsewhere changes nothing.
            Point at = e.GetPosition(this);
            if (at.X >= 0 && at.Y >= 0 && at.X <= ActualWidth && at.Y <= ActualHeight)
            {
                Flip();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled && e.Key == Key.Space)
            {
                Flip();
                e.Handled = true;
            }
        }
    }
}
