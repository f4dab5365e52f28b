using System.Windows;
using System.Windows.Input;

namespace EvtaTec.RecorderPlayer.Views;

/// <summary>
/// Stand-alone host for <see cref="TranscriptionSettingsPanel"/>.
/// </summary>
public partial class TranscriptionSettingsWindow : global::MahApps.Metro.Controls.MetroWindow
{
    public TranscriptionSettingsWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        // Only the left button may start a drag; other buttons fall through with no effect.
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }
        try
        {
            // Only the left button is checked here, so the call can still come when no drag is
            // possible and throw.
            DragMove();
        }
        catch
        {
            // DragMove is only valid with the primary button held; ignore if it fires at the wrong moment.
        }
    }
}
