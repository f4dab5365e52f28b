/*
 * Shows a read-only summary of the transcription setup (call languages, selected model, its
 * download state and a memory warning) and edits four settings directly: snap to speech,
 * auto-transcribe, the user's name and the thread count. The constructor fills the controls while
 * `_initializing` is true, so change events raised by those assignments are ignored. `Loaded`
 * attaches handlers to WhisperModelProvider's download events and re-reads the settings, and
 * `Unloaded` detaches them. Download events and the setup dialog both lead back to
 * `RefreshSummary`, which rebuilds the chips from `_settings`. `OnSettingChanged` re-reads the
 * persisted settings, applies the four values, saves them and redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;
using EvtaTec.Transcription;

namespace EvtaTec.RecorderPlayer.Views;

public partial class TranscriptionSettingsPanel : UserControl
{
    /// <summary>
    /// Loaded once here, then replaced with a fresh Load on Loaded, after the setup dialog closes,
    /// after a download finishes and on each save.
    /// </summary>
    private TranscriptionSettings _settings = TranscriptionSettings.Load();
    /// <summary>
    /// Taken from a default TranscriptionOptions instance; used both to check whether a model is on
    /// disk and to poll download progress.
    /// </summary>
    private readonly string _modelDirectory = new TranscriptionOptions().ModelDirectory;
    /// <summary>
    /// Guards against attaching the handlers twice or detaching them twice, since Loaded and
    /// Unloaded can each fire more than once over the control's life.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Stays true until every control holds its stored value, so OnSettingChanged does not save
    /// while the constructor is still assigning values.
    /// </summary>
    private bool _initializing = true;

    public TranscriptionSettingsPanel()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        ModelDirText.Text = "Model cache: " + _modelDirectory;
        RefreshSummary();
        SnapCheck.IsOn = _settings.SnapToSpeech;
        AutoTranscribeCheck.IsOn = _settings.AutoTranscribeNewRecordings;
        // Uses EffectiveMyName rather than MyName, so the box shows the resolved name.
        MyNameBox.Text = _settings.EffectiveMyName;
        // Must run before SelectThreadCount, which casts ItemsSource to the list built here.
        PopulateThreadsCombo();
        SelectThreadCount(_settings.ThreadCount);
        _initializing = false;
    }

    // ---- Advanced settings ---------------------------------------------------

    private void PopulateThreadsCombo()
    {
        // Value 0 is the Auto entry, and its label caps the shown count at 8: on 12 logical
        // processors it reads "up to 8", and on 4 it reads "up to 4".
        var items = new List<ThreadCountItem>
        {
            new ThreadCountItem
            {
                Value = 0,
                Label = $"Auto (recommended) — up to {Math.Min(Environment.ProcessorCount, 8)} threads on this PC"
            }
        };
        // Adds one entry per logical processor, so the list holds ProcessorCount + 1 items.
        for (var count = 1; count <= Environment.ProcessorCount; count++)
        {
            items.Add(new ThreadCountItem { Value = count, Label = count == 1 ? "1 thread" : $"{count} threads" });
        }
        ThreadsCombo.ItemsSource = items;
    }

    private void SelectThreadCount(int value)
    {
        var items = (List<ThreadCountItem>)ThreadsCombo.ItemsSource;
        // A stored count with no matching entry (e.g. 16 saved on an 8-processor PC) shows Auto,
        // and any later save from this panel then writes 0.
        ThreadsCombo.SelectedItem = items.FirstOrDefault(i => i.Value == value) ?? items[0];
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The flag stops a repeated Loaded from subscribing the same handlers again.
        if (!_subscribed)
        {
            WhisperModelProvider.DownloadProgress += OnProviderProgress;
            WhisperModelProvider.DownloadCompleted += OnProviderFinished;
            WhisperModelProvider.DownloadFailed += OnProviderFinished;
            _subscribed = true;
        }
        // Reloads the settings so that changes made while the panel was unloaded appear.
        _settings = TranscriptionSettings.Load();
        RefreshSummary();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            return;
        }
        WhisperModelProvider.DownloadProgress -= OnProviderProgress;
        WhisperModelProvider.DownloadCompleted -= OnProviderFinished;
        WhisperModelProvider.DownloadFailed -= OnProviderFinished;
        _subscribed = false;
    }

    private void OnProviderProgress(object sender, ModelDownloadEventArgs e)
    {
        // Marshals the update onto the UI thread, because the event may be raised from a download
        // thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Only progress for the model named as pending redraws the summary; the model ids are
            // compared without regard to case.
            if (string.Equals(_settings.PendingModel, WhisperModels.IdOf(e.ModelType), StringComparison.OrdinalIgnoreCase))
            {
                // Passing the percent here means RefreshSummary does not poll the file size on
                // disk.
                RefreshSummary(e.Percent);
            }
        }));
    }

    /// <summary>
    /// Both completion and failure lead here; either way the panel simply redraws from the
    /// persisted state.
    /// </summary>
    private void OnProviderFinished(object sender, ModelDownloadEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A callback queued before Unloaded can still run afterwards, so it is dropped once
            // the panel is unsubscribed.
            if (!_subscribed)
            {
                return;
            }
            // Re-read the persisted settings and redraw; the chips are the source of truth.
            _settings = TranscriptionSettings.Load();
            RefreshSummary();
        }));
    }

    // ---- Summary rendering ---------------------------------------------------

    private FrameworkElement Chip(string text, string backgroundKey, string foregroundKey,
        string borderKey = null, PackIconMaterialKind? icon = null, string iconKey = null, bool bold = false)
    {
        // Builds a rounded pill from an optional icon and a label. Brushes are bound with
        // SetResourceReference, so theme resource changes restyle existing chips.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon is { } kind)
        {
            var glyph = new PackIconMaterial
            {
                Kind = kind,
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            // The icon uses its own key when one is given, and otherwise matches the text colour.
            glyph.SetResourceReference(Control.ForegroundProperty, iconKey ?? foregroundKey);
            content.Children.Add(glyph);
        }

        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
        content.Children.Add(label);

        // The border is drawn 1 px wide only when a borderKey is supplied; otherwise its thickness
        // is zero.
        var border = new Border
        {
            Child = content,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 8, 0),
            BorderThickness = new Thickness(borderKey is null ? 0 : 1),
            VerticalAlignment = VerticalAlignment.Center
        };
        border.SetResourceReference(Border.BackgroundProperty, backgroundKey);
        if (borderKey is not null)
        {
            border.SetResourceReference(Border.BorderBrushProperty, borderKey);
        }
        return border;
    }

    private FrameworkElement Note(string text, string foregroundKey = "Mica.TextMuted",
        PackIconMaterialKind? icon = null, bool bold = false)
    {
        // Unlike Chip, this has no background or border, and the icon and the text share one
        // foreground key.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        if (icon is { } kind)
        {
            var glyph = new PackIconMaterial
            {
                Kind = kind,
                Width = 13,
                Height = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            glyph.SetResourceReference(Control.ForegroundProperty, foregroundKey);
            panel.Children.Add(glyph);
        }

        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
        panel.Children.Add(label);
        return panel;
    }

    private void RefreshSummary(int? pendingPercent = null)
    {
        // Both panels are cleared and rebuilt on every call, so repeated refreshes never stack
        // duplicate chips.
        LanguagesPanel.Children.Clear();
        // Language codes become display names through the catalogue; an empty list means no
        // language has been chosen.
        var names = _settings.CallLanguages.Select(CallLanguageCatalogue.NameOf).ToList();
        if (names.Count == 0)
        {
            LanguagesPanel.Children.Add(Chip("Not set",
                "Mica.StatusWarningBackground", "Mica.StatusWarningChipText", "Mica.StatusWarningBorder",
                PackIconMaterialKind.AlertCircleOutline, "Mica.StatusWarningIcon"));
            LanguagesPanel.Children.Add(Note("each call's language is detected automatically"));
        }
        else
        {
            foreach (var name in names)
            {
                LanguagesPanel.Children.Add(Chip(name, "Mica.AccentSoft", "Mica.AccentText", bold: true));
            }
        }
        // "Set up…" is the accent-filled pill until a language has been chosen; after that the calls are
        // defined and it just becomes re-entry. This is the visual half of "must choose before transcribing".
        SetupButton.Style = (Style)FindResource(names.Count == 0 ? "Mica.AccentPillButton" : "Mica.PillButton");
        // These are set as local values, so they take precedence over the setters of either pill
        // style.
        SetupButton.MinHeight = 30;
        SetupButton.FontSize = 12.5;

        ModelPanel.Children.Clear();
        // If parsing fails, modelType is Base and the chip shows that model.
        WhisperModels.TryParse(_settings.Model, out var modelType);
        // Returns the model info for the parsed type, which is shown even when a pending download
        // exists.
        var model = WhisperModels.Get(modelType);
        ModelPanel.Children.Add(Chip(model.Id, "Mica.ChipBackground", "Mica.TextBody", bold: true));
        // The four statuses are exclusive and checked in order: pending download, unsupported,
        // downloaded, not yet downloaded.
        if (!string.IsNullOrEmpty(_settings.PendingModel))
        {
            // Fall back to a coarse on-disk size poll so the percentage shows up even when no download
            // event has reached this instance yet (e.g. the panel was opened mid-download).
            if (pendingPercent is null && WhisperModels.TryParse(_settings.PendingModel, out var pendingType)
                && WhisperModelProvider.TryGetProgress(pendingType, _modelDirectory, out var bytes, out var total)
                && total is > 0)
            {
                // For example, 150,000,000 of 600,000,000 bytes gives 25; Math.Min caps the value
                // at 100 if the file outgrows the reported total.
                pendingPercent = (int)Math.Min(100, bytes * 100 / total.Value);
            }
            // With no percent from an event or from the disk poll, the note omits the
            // parenthesised figure.
            var suffix = pendingPercent is null ? "" : $" ({pendingPercent.Value}%)";
            ModelPanel.Children.Add(Note($"downloading {_settings.PendingModel}{suffix}, selected when it is ready", icon: PackIconMaterialKind.Download));
        }
        else if (!model.IsSupportedInThisProcess)
        {
            ModelPanel.Children.Add(Note("cannot run on this PC", "Mica.StatusWarningText",
                PackIconMaterialKind.AlertCircleOutline, bold: true));
        }
        else if (model.IsDownloaded(_modelDirectory))
        {
            ModelPanel.Children.Add(Note("downloaded", "Mica.Downloaded",
                PackIconMaterialKind.CheckCircleOutline, bold: true));
        }
        else
        {
            ModelPanel.Children.Add(Note("downloads at the first transcription"));
        }

        // The warning reflects the currently selected model, not the pending one.
        UpdateMemoryWarning(model);
    }

    private void UpdateMemoryWarning(WhisperModels.ModelInfo model)
    {
        // An unsupported model shows its reason text instead of the RAM comparison.
        if (!model.IsSupportedInThisProcess)
        {
            MemoryWarningText.Text = model.UnsupportedReason;
            MemoryWarningText.Visibility = Visibility.Visible;
            return;
        }

        var installed = SystemMemoryInfo.TotalInstalledMegabytes;
        // The warning is hidden when the model fits the installed memory.
        if (model.FitsInMemory(installed))
        {
            MemoryWarningText.Visibility = Visibility.Collapsed;
            return;
        }

        // For example, 3072 MB needed and 8192 MB installed read as "3 GB" and "8 GB"; the 0.#
        // format drops a trailing ".0".
        var needGb = model.ApproxRamMegabytes / 1024.0;
        var haveGb = installed / 1024.0;
        MemoryWarningText.Text =
            $"The {model.Id} model needs about {needGb:0.#} GB of memory while transcribing, " +
            $"but this PC has {haveGb:0.#} GB. Transcription may be very slow or fail; " +
            "the setup dialog recommends a model that fits.";
        MemoryWarningText.Visibility = Visibility.Visible;
    }

    // ---- Interaction ---------------------------------------------------------

    private void OnSetupClick(object sender, RoutedEventArgs e)
    {
        // Open the window outside the Button.Click handler: a modal window created while the button
        // is still pressed can steal mouse capture from it, leaving the button stuck in its pressed state.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            TranscriptionSetupWindow.Open(Window.GetWindow(this));
            // Reloads the settings once Open returns, because the dialog may have changed the
            // languages or the model.
            _settings = TranscriptionSettings.Load();
            RefreshSummary();
        }));
    }

    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        // Ignores events raised while the constructor fills in the controls.
        if (_initializing)
        {
            return;
        }

        var snap = SnapCheck.IsOn;
        var auto = AutoTranscribeCheck.IsOn;
        // With no item selected, the stored count is kept.
        var threads = (ThreadsCombo.SelectedItem as ThreadCountItem)?.Value ?? _settings.ThreadCount;
        var myName = string.IsNullOrWhiteSpace(MyNameBox.Text) ? "Me" : MyNameBox.Text.Trim();
        // Normalise the field display immediately (e.g. turn blank into "Me") rather than waiting for
        // the next save/refresh cycle.
        if (MyNameBox.Text != myName)
        {
            // If this assignment re-raises the handler, the no-op guard below returns because the
            // values now match.
            MyNameBox.Text = myName;
        }
        // No-op guard keyed on the four settings this handler manages, so a re-entrant Toggled/
        // SelectionChanged event can't clobber a newer in-flight save with stale state.
        if (snap == _settings.SnapToSpeech && auto == _settings.AutoTranscribeNewRecordings
            && threads == _settings.ThreadCount && myName == _settings.EffectiveMyName)
        {
            return;
        }

        // Re-read from disk rather than patching our possibly-stale cached copy, so a background
        // model-download that finished between Load() and this save isn't silently reverted.
        var updated = TranscriptionSettings.Load();
        updated.SnapToSpeech = snap;
        updated.AutoTranscribeNewRecordings = auto;
        updated.ThreadCount = threads;
        updated.MyName = myName;
        // The cache takes the new values before saving, so the summary shows them even if the save
        // fails.
        _settings = updated;
        try
        {
            _settings.Save();
            StatusText.Text = "Settings saved.";
        }
        catch (Exception ex)
        {
            // A failed save is only reported here; `_settings` still holds the unsaved values
            // until the next Load.
            StatusText.Text = "Could not save settings: " + ex.Message;
        }
        RefreshSummary();
    }

    /// <summary>
    /// ToString returns Label, which a ComboBox displays when no item template or member path is
    /// set.
    /// </summary>
    private sealed class ThreadCountItem
    {
        public int Value { get; set; }
        public string Label { get; set; } = "";
        public override string ToString() => Label;
    }
}
