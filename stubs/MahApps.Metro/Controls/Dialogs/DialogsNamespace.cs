// Stand-in for MahApps.Metro's namespace MahApps.Metro.Controls.Dialogs: the package is not served.
// The repository only names the namespace in a using directive (RecordingsListViewModel.cs) and uses
// none of its members; this one type makes the namespace exist.
namespace MahApps.Metro.Controls.Dialogs
{
    internal static class DialogsNamespace
    {
    }
}
