/*
 * Code-behind for a ReactiveUI about view: hyperlink navigation requests are handed to an external
 * URL opener using the link's absolute URI.
 */
using System.Diagnostics;
using System.Windows.Navigation;
using ReactiveUI;

namespace App.Views
{
    /// <summary>
    ///     Interaction logic for AboutView.xaml
    /// </summary>
    public sealed partial class AboutView : ReactiveUserControl<ActivationViewModel>
    {
        public AboutView() => InitializeComponent();

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Recorder.Toaster.ProcessLauncher.OpenUrl(e.Uri.AbsoluteUri);
            // Marking the event handled stops it from routing further, so no other handler acts on
            // the same link.
            e.Handled = true;
        }
    }
}
