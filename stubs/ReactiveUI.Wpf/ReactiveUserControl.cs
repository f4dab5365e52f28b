// Stand-in for ReactiveUI.WPF's ReactiveUserControl<TViewModel>: the package is not served.
using System.Windows;
using System.Windows.Controls;

namespace ReactiveUI
{
    /// <summary>
    /// A <see cref="UserControl"/> that is the view of a <typeparamref name="TViewModel"/>: its
    /// <see cref="ViewModel"/> is a dependency property, so it can be bound, and WhenAnyValue and
    /// Bind see its changes through the dependency-property observation in <c>Registrations</c>.
    /// </summary>
    public class ReactiveUserControl<TViewModel> : UserControl, IViewFor<TViewModel>
        where TViewModel : class
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(TViewModel), typeof(ReactiveUserControl<TViewModel>),
            new PropertyMetadata(null));

        /// <summary>The view model this view shows.</summary>
        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }
    }
}
