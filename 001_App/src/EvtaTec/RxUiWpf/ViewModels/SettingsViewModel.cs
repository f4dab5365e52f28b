using ReactiveUI;

namespace EvtaTec.RxUiWpf.ViewModels
{
    /// <summary>The settings window's view model.</summary>
    public partial class SettingsViewModel : ReactiveObject
    {
    }
}
