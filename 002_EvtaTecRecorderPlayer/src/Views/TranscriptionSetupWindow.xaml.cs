/*
 * Runs the transcription setup dialog, which holds an editable set of call languages as chips and
 * a model list built by ModelAdvisor for those languages and this machine. Every language change
 * goes through SetLanguages, which rebuilds the chips and calls RefreshModels, which rebinds the
 * list, restores the selection and updates the footer. The _refreshing flag keeps the selection
 * handlers from reacting to these programmatic rebinds. Confirm either saves an already-downloaded
 * model at once or passes the choice to PendingModelDownloads.Begin, then raises SetupChanged.
 * Open wraps the modal ShowDialog call between the static DialogOpened and DialogClosed events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvtaTec.Transcription;

namespace EvtaTec.RecorderPlayer.Views
{
    /// <summary>
    /// Asked once, on first start. Lists the languages calls are likely to be in, with each
    /// recommended model, then records a model to download. Languages are not checkboxes: they
    /// accumulate, and "+ Add a language" searches what is left.
    /// </summary>
    public partial class TranscriptionSetupWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// This is loaded once for the initial chips and the current model; OnConfirmClick replaces
        /// it with a fresh load before saving.
        /// </summary>
        private TranscriptionSettings _settings = TranscriptionSettings.Load();
        private readonly string _modelDirectory = new TranscriptionOptions().ModelDirectory;
        private readonly ObservableCollection<LanguageChip> _chips = new ObservableCollection<LanguageChip>();
        private readonly MachineInfo _machine = MachineInfo.Current();
        /// <summary>
        /// This holds the id of a non-recommended model the user chose, or null to follow the
        /// recommendation, and it survives language changes that RefreshModels applies.
        /// </summary>
        private string _userPick;
        /// <summary>
        /// This is set while code rebinds AddList or ModelList, so the SelectionChanged events
        /// those rebinds raise are not taken as user choices.
        /// </summary>
        private bool _refreshing;

        public TranscriptionSetupWindow()
        {
            InitializeComponent();

            ChipList.ItemsSource = _chips;

            // First run pre-fills from Windows; coming back to change a language keeps them.
            IEnumerable<string> initial = _settings.SetupDone
                ? _settings.CallLanguages
                : WindowsLanguageSources.Detect(_settings.CallLanguages);
            // The initial codes go through CallLanguageCatalogue.Normalize, the same path that
            // SetLanguages uses for later changes.
            foreach (string code in CallLanguageCatalogue.Normalize(initial))
                _chips.Add(new LanguageChip { Code = code });

            RefreshModels();
        }

        /// <summary>Raised after the settings are saved, so the panel can restate its status line.</summary>
        public static event EventHandler SetupChanged;

        public static event EventHandler DialogOpened;

        public static event EventHandler DialogClosed;

        /// <summary>
        /// Returns true only when the dialog closes with DialogResult true, which only the confirm
        /// path sets. DialogClosed is raised in finally, so it pairs with DialogOpened even if
        /// ShowDialog throws.
        /// </summary>
        public static bool Open(Window owner)
        {
            TranscriptionSetupWindow window = new TranscriptionSetupWindow();
            if (owner != null && owner.IsVisible)
                window.Owner = owner;

            DialogOpened?.Invoke(window, EventArgs.Empty);
            try
            {
                return window.ShowDialog() == true;
            }
            finally
            {
                DialogClosed?.Invoke(window, EventArgs.Empty);
            }
        }

        /// <summary>
        /// This is a snapshot array, so lazy queries built on it, as in OnRemoveLanguage, still see
        /// the old codes after SetLanguages clears _chips.
        /// </summary>
        private IReadOnlyList<string> ChosenCodes => _chips.Select(c => c.Code).ToArray();

        // ---------------------------------------------------------------- languages

        private void SetLanguages(IEnumerable<string> codes)
        {
            // Chips are rebuilt in place of being edited, so every change passes through Normalize
            // and then a model refresh.
            _chips.Clear();
            foreach (string code in CallLanguageCatalogue.Normalize(codes))
                _chips.Add(new LanguageChip { Code = code });
            RefreshModels();
        }

        private void OnRemoveLanguage(object sender, RoutedEventArgs e)
        {
            string code = (sender as Button)?.Tag as string;
            if (code == null) return;
            // Removal matches codes case-insensitively, for example a chip with code EN is removed
            // by a tag of en.
            SetLanguages(ChosenCodes.Where(c => !string.Equals(c, code, StringComparison.OrdinalIgnoreCase)));
        }

        private void OnAddLanguageClick(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = string.Empty;
            FillAddList(string.Empty);
            AddPopup.IsOpen = true;
            SearchBox.Focus();
        }

        private void FillAddList(string filter)
        {
            // The chosen set is case-insensitive, so catalogue entries already chosen under a
            // different casing are still hidden.
            HashSet<string> chosen = new HashSet<string>(ChosenCodes, StringComparer.OrdinalIgnoreCase);
            _refreshing = true;
            // The filter matches anywhere in the display name regardless of case, and an empty
            // filter lists every language not yet chosen.
            AddList.ItemsSource = CallLanguageCatalogue.All
                .Where(p => !chosen.Contains(p.Key))
                .Where(p => string.IsNullOrEmpty(filter) || p.Value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(p => new AddLanguageItem { Code = p.Key, Name = p.Value })
                .ToList();
            // The selection is cleared so that clicking any entry, including the one just shown,
            // raises SelectionChanged; _refreshing keeps this reset from adding a language.
            AddList.SelectedIndex = -1;
            _refreshing = false;
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
            => FillAddList(SearchBox.Text.Trim());

        private void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                AddPopup.IsOpen = false;
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Return)
            {
                // Return adds the top entry of the filtered list, so typing part of a name and
                // pressing Return picks the first match.
                if (AddList.Items.Count > 0 && AddList.Items[0] is AddLanguageItem first) AddLanguage(first.Code);
                e.Handled = true;
            }
        }

        private void OnAddListSelection(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshing) return;
            // Choosing an entry adds it at once; there is no separate confirm step.
            if (AddList.SelectedItem is AddLanguageItem item)
                AddLanguage(item.Code);
        }

        private void AddLanguage(string code)
        {
            AddPopup.IsOpen = false;
            SetLanguages(ChosenCodes.Concat(new[] { code }));
        }

        // ---------------------------------------------------------------- models

        private void RefreshModels()
        {
            IReadOnlyList<string> languages = ChosenCodes;

            // The TryParse result is not checked; whatever current holds afterwards is passed on
            // to ModelAdvisor.
            WhisperModels.TryParse(_settings.Model, out GgmlModelType current);
            List<ModelRow> rows = ModelAdvisor.Choices(languages, _machine, current)
                .Select(c => new ModelRow
                {
                    Choice = c,
                    IsDownloaded = c.Model.IsDownloaded(_modelDirectory),
                    Note = NoteFor(c, languages),
                })
                .ToList();

            _refreshing = true;
            ModelList.ItemsSource = rows;
            // The user's pick wins only while it is still listed and available; otherwise the
            // first recommended row is used, and First needs ModelAdvisor to mark at least one row
            // as recommended.
            ModelList.SelectedItem = rows.FirstOrDefault(r => r.Id == _userPick && r.Choice.IsAvailable)
                ?? rows.First(r => r.IsRecommended);
            _refreshing = false;

            RecommendationText.Text = languages.Count == 0
                ? "add a language to get a recommendation"
                : "all listed models support " + Describe(languages);
            NoLanguageText.Visibility = languages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            UpdateFooter();
        }

        private string NoteFor(ModelChoice c, IReadOnlyList<string> languages)
        {
            List<string> reasons = new List<string>();
            if (!c.IsAvailable)
                reasons.Add("needs 64-bit Windows, so it cannot run on this PC");
            else if (!c.FitsInMemory && _machine.TotalRamMegabytes > 0)
                reasons.Add($"needs about {c.Model.ApproxRamMegabytes / 1024.0:0.#} GB of memory while transcribing; this PC has {_machine.TotalRamMegabytes / 1024.0:0.#} GB");
            if (!c.CoversLanguages && languages.Count > 0)
                reasons.Add("does not cover " + Describe(languages.Where(l => !c.Model.Covers(new[] { l })).ToArray()));

            if (reasons.Count == 0) return null;
            string text = string.Join("; ", reasons);
            // The first reason is capitalised and a full stop is added, so "needs …; does not
            // cover X" becomes "Needs …; does not cover X.".
            return char.ToUpperInvariant(text[0]) + text.Substring(1) + ".";
        }

        private static string Describe(IReadOnlyList<string> codes)
        {
            List<string> names = codes.Select(CallLanguageCatalogue.NameOf).ToList();
            // No codes give an empty string and one code gives its name; three codes with names A,
            // B and C give "A, B and C".
            if (names.Count <= 1) return names.FirstOrDefault() ?? "";
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names.Last();
        }

        private void OnModelSelected(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshing) return;
            // Picking the recommended row clears _userPick, so later refreshes follow the new
            // recommendation.
            _userPick = ModelList.SelectedItem is ModelRow row && !row.IsRecommended ? row.Id : null;
            UpdateFooter();
        }

        private void UpdateFooter()
        {
            ModelRow row = ModelList.SelectedItem as ModelRow;
            // Confirm is enabled only when there is at least one language and the selected model
            // can run on this PC.
            ConfirmButton.IsEnabled = _chips.Count > 0 && row != null && row.Choice.IsAvailable;

            bool download = row != null && row.NeedsDownload;
            ConfirmText.Text = download ? "Download and use" : "Use";
            ConfirmIcon.Kind = download
                ? MahApps.Metro.IconPacks.PackIconMaterialKind.CloudDownloadOutline
                : MahApps.Metro.IconPacks.PackIconMaterialKind.CheckCircleOutline;
            System.Windows.Automation.AutomationProperties.SetName(ConfirmButton, ConfirmText.Text);

            // A model that needs a download shows its size, a downloaded one says so, and an
            // unavailable one shows nothing.
            FooterText.Text = row == null ? "" : download
                ? row.Size + " download, once"
                : row.IsDownloaded ? "Already on this PC, nothing to download" : "";
        }

        // ---------------------------------------------------------------- actions

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            ModelRow row = ModelList.SelectedItem as ModelRow;
            // This re-checks the same rule that UpdateFooter uses to enable the button.
            if (_chips.Count == 0 || row == null || !row.Choice.IsAvailable)
                return;

            // Cover every group in the setup, but keep whatever else is already saved.
            _settings = TranscriptionSettings.Load();
            _settings.CallLanguages = ChosenCodes.ToList();
            _settings.SetupDone = true;
            _settings.SetupCardDismissed = true;

            try
            {
                if (row.IsDownloaded)
                {
                    // An already-downloaded model becomes the active one and any pending download
                    // is cleared in the same save; a model not yet downloaded goes to
                    // PendingModelDownloads.Begin with the updated settings.
                    _settings.Model = row.Id;
                    _settings.PendingModel = null;
                    _settings.Save();
                }
                else
                {
                    PendingModelDownloads.Begin(row.Choice.Model.Type, _settings);
                }
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the message, and neither SetupChanged nor
                // DialogResult is set.
                StatusText.Text = "Could not save settings: " + ex.Message;
                return;
            }

            SetupChanged?.Invoke(this, EventArgs.Empty);
            DialogResult = true;
            Close();
        }

        private void OnNotNowClick(object sender, RoutedEventArgs e)
        {
            try
            {
                TranscriptionSettings settings = TranscriptionSettings.Load();
                // Only a first-run dialog whose card has not yet been dismissed records the
                // dismissal and notifies listeners; load or save errors are swallowed, so the
                // dialog still closes.
                if (!settings.SetupDone && !settings.SetupCardDismissed)
                {
                    settings.SetupCardDismissed = true;
                    settings.Save();
                    SetupChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch
            {
            }

            DialogResult = false;
            Close();
        }

        private void OnTitleBarDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
            // Any exception from DragMove is swallowed, so a drag that cannot start leaves the
            // window where it is.
            try { DragMove(); } catch { }
        }

        // ---------------------------------------------------------------- rows

        /// <summary>One language in the chip list, formatted ready to bind.</summary>
        private sealed class LanguageChip
        {
            public string Code { get; set; }
            public string Name => CallLanguageCatalogue.NameOf(Code);
            public string RemoveName => "Remove " + Name;
        }

        private sealed class AddLanguageItem
        {
            public string Code { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// ToString returns the display name, so any text view of the item shows the language's
            /// name in place of its type name.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>One model in the recommendation list, formatted ready to bind.</summary>
        private sealed class ModelRow
        {
            public ModelChoice Choice { get; set; }
            public bool IsDownloaded { get; set; }

            public string Id => Choice.Model.Id;
            public string Size
            {
                get
                {
                    int mb = Choice.Model.ApproxMegabytes;
                    // Sizes use 1000 MB per GB, unlike the memory note, which uses 1024: 466 gives
                    // "466 MB" and 1500 gives "1.5 GB".
                    return mb < 1000 ? $"{mb} MB" : $"{mb / 1000.0:0.#} GB";
                }
            }
            public string Description => Choice.Model.Description;
            public bool IsRecommended => Choice.IsRecommended;
            public bool IsCurrent => Choice.IsCurrent;
            public bool IsUnavailable => !Choice.IsAvailable;
            /// <summary>
            /// Unavailable models never count as needing a download, so they never show "Download
            /// and use".
            /// </summary>
            public bool NeedsDownload => !IsDownloaded && Choice.IsAvailable;
            public string Note { get; set; }
            public bool HasNote => !string.IsNullOrEmpty(Note);
            public override string ToString() => Id;
        }
    }
}
