/*
 * Shows the view model's folder path in shortened form and binds a panel to the view model's
 * open-folder command. On activation, each path change is moved to the UI thread to update the
 * text, tooltip and accessible name, and every subscription is disposed on deactivation.
 */
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Automation;

namespace App.Views
{
    public sealed partial class FolderAccessView : ReactiveUserControl<EvtaTec.RxUiWpf.ViewModels.FolderAccessViewModel>
    {
        public FolderAccessView()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                this.WhenAnyValue(x => x.ViewModel.FolderPath)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(path =>
                    {
                        // A null path is treated as empty, so the tooltip clears and the
                        // accessible name still gets a string.
                        var p = path ?? string.Empty;
                        PathTextBlock.Text = ShortenPath(p);
                        // The full path goes in the tooltip because the text may be shortened.
                        FolderPanel.ToolTip = p.Length > 0 ? p : null;
                        AutomationProperties.SetName(PathTextBlock, "Selected folder: " + p);
                    })
                    .DisposeWith(disposables);

                var vm = ViewModel;
                this.BindCommand(vm, x => x.OpenFolderCommand, x => x.FolderPanel, StringTable.ape(-666992358))
                    .DisposeWith(disposables);
            });
        }

        internal static string ShortenPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            var parts = path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                                   StringSplitOptions.RemoveEmptyEntries);
            // Paths with fewer than three segments show unchanged; with Windows separators,
            // "C:\Data\Projects\Reports" splits into four parts and becomes "…\Projects\Reports".
            if (parts.Length < 3) return path;
            var sep = Path.DirectorySeparatorChar.ToString();
            return "…" + sep + string.Join(sep, parts.Skip(parts.Length - 2));
        }
    }
}
