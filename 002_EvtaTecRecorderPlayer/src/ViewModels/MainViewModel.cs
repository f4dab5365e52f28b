/*
 * Drives the main window of a call-recording player. A scan of the recordings folder fills
 * _allItems. ApplyFilter then filters and sorts those rows into Recordings and picks the selected
 * call. Selecting a call loads it into the playback service, the transcript lines and the
 * waveform. Text search matches names at once and scans .srt transcripts in the background, and a
 * find bar highlights hits inside the loaded transcript. A FileSystemWatcher and a guardian timer
 * trigger debounced rescans; new recordings can be queued for transcription, which runs one call
 * at a time. Initialize must be called after construction to choose the folder, run the first scan
 * and start watching.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.IconPacks;
using EvtaTec.RecorderPlayer.Models;
using EvtaTec.RecorderPlayer.Services;
using EvtaTec.Transcription;
using EvtaTec.Transcription.Models;
using EvtaTec.Transcription.Srt;

namespace EvtaTec.RecorderPlayer.ViewModels
{
    // ==========================================================================
    // MainViewModel — list + player + transcript + filter. Sorting/filtering in C#
    // over _allItems; the result is copied into Recordings.
    // ==========================================================================
    //
    // TRANSCRIPT SEARCH: titles, app names, file names and comments are matched at
    // once; the .srt files of the calls that pass the date/app filters are scanned
    // after a 300 ms quiet period, on a worker thread, at most 4 calls at a time.
    // Matching calls are inserted one at a time at their sorted place.
    //
    // ==========================================================================
    //   SEEK — the PositionSec setter seeks the player only for real movements
    //   (more than 0.5 s away from the player's position).
    // ==========================================================================
    public sealed class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Values of DatePreset. None means no date filter. The fixed presets compute From/To
        /// themselves, while Custom keeps whatever the date pickers hold.
        /// </summary>
        private const int DateFilterNone = 0;
        private const int DateFilterToday = 1;
        private const int DateFilterLastWeek = 2;
        private const int DateFilterLastMonth = 3;
        private const int DateFilterThisYear = 4;
        private const int DateFilterCustom = 5;

        /// <summary>
        /// Values of SortIndex, which are also positions in SortLabels, so the two lists must stay
        /// in the same order.
        /// </summary>
        private const int SortIndexNewest = 0;
        private const int SortIndexOldest = 1;
        private const int SortIndexLongest = 2;
        private const int SortIndexName = 3;
        private const int SortIndexMessenger = 4;

        /// <summary>
        /// Slack used when guessing whether a transcript was cut at the free limit; worked numbers
        /// are in IsTranscriptLikelyLimited.
        /// </summary>
        private const double LimitDetectMarginSec = 5d;
        /// <summary>
        /// Longest excerpt, in characters, that BuildExcerpt returns before it adds ellipses.
        /// </summary>
        private const int ExcerptMaxLength = 110;
        /// <summary>
        /// Period of the guardian timer, which notices a changed or reappeared recordings folder
        /// and a watcher lost to an error.
        /// </summary>
        private const int WatcherGuardianSeconds = 5;

        /// <summary>
        /// Indexed by SortIndex; SortLabel falls back to the first entry for an index outside 0..4.
        /// </summary>
        private static readonly string[] SortLabels = { "Newest", "Oldest", "Longest", "Name", "Messenger" };

        private string _folderPath;
        private RecordingItemViewModel _selected;
        private TranscriptLineViewModel _activeLine;
        private bool _isPlaying;
        private double _positionSec;
        private double _durationSec;
        private bool _mixToMono;
        /// <summary>
        /// True while PositionSec is being written from the player's own position, so that its
        /// setter does not seek the player back to where it already is.
        /// </summary>
        private bool _suppressSeek;
        private WaveformData _waveform;
        private bool _isWaveformLoading;
        private CancellationTokenSource _waveformCts;
        private bool _isEditMode;
        /// <summary>
        /// Texts of all transcript lines taken at BeginEdit; CancelEdit restores them by index.
        /// </summary>
        private string[] _editSnapshot;
        /// <summary>
        /// True while ApplyFilter refills Recordings, so that selection changes caused by clearing
        /// the list do not reload the call.
        /// </summary>
        private bool _suppressSelectionLoad;
        private FileSystemWatcher _watcher;
        private DispatcherTimer _rescanDebounce;
        private DateTime? _filterFrom;
        private DateTime? _filterTo;
        private int _sortIndex;
        private int _datePreset;
        /// <summary>
        /// True while UntickApps clears the checkboxes, so that each option's change handler skips
        /// ApplyFilter and the caller runs it once afterwards.
        /// </summary>
        private bool _suppressFilter;
        private bool _isTranscribing;
        private int _transcribeProgress;
        private ITranscriptionService _transcriptionService;
        private string _transcriptionServiceKey;
        private TranscriptionRun _runningTranscription;
        /// <summary>
        /// Incremented by every scan; a background scan that finishes after a newer scan has
        /// started drops its result.
        /// </summary>
        private int _scanGeneration;
        /// <summary>
        /// Stays false through the first scan, so recordings already present at startup neither
        /// raise RecordingAdded nor get queued for automatic transcription.
        /// </summary>
        private bool _initialScanDone;
        /// <summary>
        /// Search chip choice. Value 2 hides name matches from the list and value 1 keeps
        /// transcript matches out of it; any other value shows both.
        /// </summary>
        private int _searchScope;
        private int _allCount;
        private int _namesCount;
        private int _transcriptsCount;
        /// <summary>
        /// Marks a find bar opened by the filter text rather than by the user, so ApplyFilter
        /// closes it again once the filter text is cleared.
        /// </summary>
        private bool _findSeededFromSearch;
        /// <summary>
        /// Query text the debounced transcript scan will run; StartTranscriptScan drops it if the
        /// filter text has changed since.
        /// </summary>
        private string _pendingScanQuery;
        private CancellationTokenSource _searchCts;
        private DispatcherTimer _searchDebounce;
        private Dispatcher _uiDispatcher;
        /// <summary>
        /// Set by OpenSnippet for a transcript snippet and consumed once the call's transcript
        /// lines are loaded, so the find bar opens on that query with the matching cue as the
        /// current hit.
        /// </summary>
        private (string Query, double StartSec)? _pendingFindTarget;
        private DispatcherTimer _watcherGuardian;
        /// <summary>
        /// True while Status shows an open error for a call, so the next call that opens puts the
        /// list summary back.
        /// </summary>
        private bool _openErrorShown;
        private bool _isContactNameEditing;
        private string _contactNameEdit;
        private bool _isFindOpen;
        /// <summary>
        /// Set when the user opens the find bar by command, as opposed to a search or snippet
        /// opening it.
        /// </summary>
        internal bool FocusFindOnOpen;

        private readonly PlaybackService _player = new PlaybackService();
        /// <summary>
        /// Free-version transcription limit in seconds; null means no limit, as SetProUnlimited
        /// sets for Pro.
        /// </summary>
        private int? _transcriptionLimitSeconds = 180;
        private double _speed = 1d;
        private double _gain = 1d;
        private string _status = "";
        /// <summary>
        /// Every scanned recording, unfiltered and unsorted; Recordings holds the filtered, sorted
        /// copy that the list shows.
        /// </summary>
        private readonly List<RecordingItemViewModel> _allItems = new List<RecordingItemViewModel>();
        private string _filterText = "";
        /// <summary>
        /// MessengerOption objects kept across rescans by app name, ignoring case, so a ticked app
        /// stays ticked and each option gets its change handler only once.
        /// </summary>
        private readonly Dictionary<string, MessengerOption> _messengerOptionCache = new Dictionary<string, MessengerOption>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths waiting for automatic transcription, oldest first; matched to rows ignoring case.
        /// </summary>
        private readonly Queue<string> _autoTranscribeQueue = new Queue<string>();
        private readonly TranscriptSearchService _transcriptSearch = new TranscriptSearchService();
        private string _summaryStatus = "";
        private string _findQuery = "";
        /// <summary>
        /// One entry per matched range, so a line containing the query twice appears twice, with
        /// range index 0 and 1.
        /// </summary>
        private readonly List<(TranscriptLineViewModel Line, int RangeIndex)> _findHits = new List<(TranscriptLineViewModel Line, int RangeIndex)>();
        /// <summary>
        /// Index into _findHits of the current match, or -1 when there is none.
        /// </summary>
        private int _findCurrent = -1;

        /// <summary>
        /// Raised when playback highlighting moves to a different line, but not when the highlight
        /// is cleared.
        /// </summary>
        public event Action<TranscriptLineViewModel> ActiveLineChanged;

        /// <summary>
        /// Diagnostics sink. Safe to never set (logs are dropped).
        /// </summary>
        public static Action<string> DiagnosticLog { get; set; }

        /// <summary>
        /// Exceptions thrown by the sink are swallowed so that logging never breaks the caller.
        /// </summary>
        private static void Log(string line)
        {
            try { DiagnosticLog?.Invoke(line); } catch { }
        }

        /// <summary>
        /// Builds the commands, whose can-execute predicates read the edit, transcription and find
        /// state, and wires the playback service events. The mono setting is read here, before the
        /// first call is opened.
        /// </summary>
        public MainViewModel()
        {
            PlayPauseCommand = new RelayCommand(p => PlayPause(p as RecordingItemViewModel));
            StopCommand      = new RelayCommand(_ => Stop(), _ => Selected != null);
            SeekToLineCommand = new RelayCommand(p => SeekToLine(p as TranscriptLineViewModel));
            SkipCommand      = new RelayCommand(Skip,      _ => Selected != null);

            EditTranscriptCommand = new RelayCommand(_ => BeginEdit(),   _ => HasTranscript && !IsEditMode);
            SaveTranscriptCommand = new RelayCommand(_ => SaveEdit(),    _ => IsEditMode);
            CancelEditCommand     = new RelayCommand(_ => CancelEdit(),  _ => IsEditMode);
            DeleteCommand         = new RelayCommand(p => Delete(p as RecordingItemViewModel));
            // The async lambda awaits TranscribeAsync for whatever Selected is when the command
            // runs.
            TranscribeCommand     = new RelayCommand(async _ => await TranscribeAsync(Selected),
                                                     _ => Selected != null && !IsTranscribing && !IsEditMode);
            // Per-row transcribe: the same flow as TranscribeCommand, but for the
            // row under the mouse — selecting it first.
            TranscribeRowCommand  = new RelayCommand(async p => await TranscribeRowAsync(p as RecordingItemViewModel),
                                                     _ => !IsTranscribing);

            CopyTranscriptCommand = new RelayCommand(_ => CopyTranscript(), _ => HasTranscript);

            EditContactNameCommand   = new RelayCommand(_ => BeginContactNameEdit(),
                                        _ => Selected != null && !IsEditMode);
            SaveContactNameCommand   = new RelayCommand(_ => CommitContactNameEdit(),   _ => IsContactNameEditing);
            CancelContactNameCommand = new RelayCommand(_ => IsContactNameEditing = false, _ => IsContactNameEditing);

            OpenFindCommand  = new RelayCommand(_ => OpenFind(), _ => HasTranscript && !IsEditMode);
            CloseFindCommand = new RelayCommand(_ => CloseFind(), _ => IsFindOpen);
            FindNextCommand  = new RelayCommand(_ => MoveFindCurrent(1),  _ => _findHits.Count > 0);
            FindPrevCommand  = new RelayCommand(_ => MoveFindCurrent(-1), _ => _findHits.Count > 0);
            OpenSnippetCommand = new RelayCommand(p => OpenSnippet(p as SearchSnippetViewModel));

            // Captured here because the background transcript scan posts its results to it, so the
            // view model must be built on the UI thread.
            _uiDispatcher = Dispatcher.CurrentDispatcher;
            OpenFolderCommand = new RelayCommand(_ => OpenFolder());

            // The filter text is written to its field rather than the property, and SetDateRange
            // and UntickApps do not filter themselves, so the whole clear costs one ApplyFilter.
            ClearFilterCommand = new RelayCommand(_ =>
                { _filterText = ""; Raise(nameof(FilterText)); SetDateRange(DateFilterNone, null, null); UntickApps(); ApplyFilter(); },
                _ => !string.IsNullOrEmpty(_filterText) || HasDateFilter || HasAppsFilter);
            ClearDateCommand = new RelayCommand(_ => DatePreset = DateFilterNone, _ => HasDateFilter);
            ClearAppsCommand = new RelayCommand(_ => { UntickApps(); ApplyFilter(); }, _ => HasAppsFilter);

            _player.DiagnosticLog = Log;

            // Written to the field rather than the MixToMono property, so loading the setting does
            // not save it straight back.
            _mixToMono = PlayerSettings.Load().MixToMono;
            _player.MixToMono = _mixToMono;

            _player.PositionChanged += OnPositionChanged;
            // A duration of zero or less from the player is ignored, keeping the length taken from
            // the recording's info in LoadSelected.
            _player.MediaOpened += d => { if (d > 0) DurationSec = d; };
            // At the end of the media only the playing flags are cleared; the position stays where
            // the player stopped.
            _player.MediaEnded += () => { IsPlaying = false; if (Selected != null) Selected.IsPlayingThis = false; };
        }

        /// <summary>
        /// FolderPath has to be set before Rescan and StartWatching, because both read it.
        /// startupRecordingPath, when given, is the call selected after the first scan.
        /// </summary>
        public void Initialize(string startupRecordingPath = null)
        {
            FolderPath = RecorderPaths.GetCurrentRecordingsPath();
            Rescan(startupRecordingPath);
            StartWatching();
        }

        public RelayCommand PlayPauseCommand { get; }
        public RelayCommand StopCommand { get; }
        public RelayCommand SeekToLineCommand { get; }
        public RelayCommand SkipCommand { get; }
        public RelayCommand EditTranscriptCommand { get; }
        public RelayCommand SaveTranscriptCommand { get; }
        public RelayCommand CancelEditCommand { get; }
        public RelayCommand DeleteCommand { get; }
        public RelayCommand TranscribeCommand { get; }
        public RelayCommand ClearFilterCommand { get; }
        public RelayCommand ClearDateCommand { get; }
        public RelayCommand ClearAppsCommand { get; }
        /// <summary>Transcribes the row it is invoked on, selecting it first.</summary>
        public RelayCommand TranscribeRowCommand { get; private set; }

        /// <summary>Open the recordings folder in Explorer.</summary>
        public RelayCommand OpenFolderCommand { get; private set; }
        /// <summary>Copy the whole transcript (current TranscriptLines — including in-progress edits) as plain text to the clipboard.</summary>
        public RelayCommand CopyTranscriptCommand { get; }
        /// <summary>
        /// The contact name in the recording title — Edit opens a text box, Save renames the recording
        /// with the new contact name in its title. Cancel/empty value: nothing.
        /// </summary>
        public RelayCommand EditContactNameCommand { get; }
        public RelayCommand SaveContactNameCommand { get; }
        public RelayCommand CancelContactNameCommand { get; }

        /// <summary>Transcript find: opens the bar, full-text search over TranscriptLines.</summary>
        public RelayCommand OpenFindCommand { get; }
        /// <summary>Find bar: closes and clears highlights.</summary>
        public RelayCommand CloseFindCommand { get; }
        /// <summary>Find bar: move to the next match (wraps).</summary>
        public RelayCommand FindNextCommand { get; }
        /// <summary>Find bar: move to the previous match (wraps).</summary>
        public RelayCommand FindPrevCommand { get; }
        /// <summary>Opens a search snippet's call; a transcript snippet also seeks to its line and plays.</summary>
        public RelayCommand OpenSnippetCommand { get; }

        /// <summary>True if the folder holds at least one recording.</summary>
        public bool HasRecordings => _allItems.Count > 0;

        /// <summary>
        /// Also true for a transcript file that yielded no lines, so the transcript area can still
        /// be shown for it.
        /// </summary>
        public bool IsTranscriptVisible => HasTranscript || SelectedHasEmptyTranscript;

        /// <summary>The selected call has a transcript file, but no transcript lines were read from it.</summary>
        public bool SelectedHasEmptyTranscript =>
            (Selected?.HasTranscript ?? false) && TranscriptLines.Count == 0;

        /// <summary>Opens the recordings folder in Explorer.</summary>
        private void OpenFolder()
        {
            // The path is quoted so that folders with spaces open correctly; a missing folder does
            // nothing.
            try { if (Directory.Exists(FolderPath)) Process.Start("explorer.exe", "\"" + FolderPath + "\""); }
            catch (Exception ex) { Status = "Could not open folder: " + ex.Message; }
        }

        // ----- filter textbox, applied on each change -----
        public string FilterText
        {
            get { return _filterText; }
            // Null becomes an empty string; the list is filtered again only when the text really
            // changed.
            set { if (Set(ref _filterText, value ?? "", nameof(FilterText))) ApplyFilter(); }
        }

        public DateTime? FilterFrom
        {
            get { return _filterFrom; }
            // Any manual change, including clearing the picker, turns the preset into Custom or
            // None through OnCustomDateEdited.
            set { if (Set(ref _filterFrom, value, nameof(FilterFrom))) OnCustomDateEdited(); }
        }

        public DateTime? FilterTo
        {
            get { return _filterTo; }
            set { if (Set(ref _filterTo, value, nameof(FilterTo))) OnCustomDateEdited(); }
        }

        // Editing a date by hand (or clearing it) is always a custom date filter — no matter what
        // preset it came from. Both DatePickers empty is the "no filter" state.
        private void OnCustomDateEdited()
        {
            // Both dates cleared means no filter at all, even if one of them came from a preset.
            _datePreset = (_filterFrom == null && _filterTo == null) ? DateFilterNone : DateFilterCustom;
            RaiseDateFilter();
            ApplyFilter();
        }

        public int DatePreset
        {
            get { return _datePreset; }
            // Each preset is a whole-day range including today. Last week covers today.AddDays(-6)
            // to today, so seven calendar days; ApplyFilter then admits calls from midnight of
            // From up to, but not including, midnight after To.
            set
            {
                // Choosing the preset already active changes nothing, so its dates are not
                // recomputed.
                if (value == _datePreset) return;

                DateTime today = DateTime.Today;
                switch (value)
                {
                    case DateFilterToday:
                        SetDateRange(DateFilterToday, from: today, to: today);
                        break;
                    case DateFilterLastWeek:
                        SetDateRange(DateFilterLastWeek, from: today.AddDays(-6), to: today);
                        break;
                    case DateFilterLastMonth:
                        SetDateRange(DateFilterLastMonth, from: today.AddDays(-29), to: today);
                        break;
                    case DateFilterThisYear:
                        SetDateRange(DateFilterThisYear, from: new DateTime(today.Year, 1, 1), to: today);
                        break;
                    case DateFilterCustom:
                        // Data already entered in the DatePickers is now the pair for this preset.
                        SetDateRange(DateFilterCustom, _filterFrom, _filterTo);
                        break;
                    default:
                        SetDateRange(DateFilterNone, null, null);
                        break;
                }
                // Runs once after the whole From/To pair is written.
                ApplyFilter();
            }
        }

        // One place the pair of From/To is written and broadcast (written directly, not through the
        // property setters — that would run ApplyFilter() once per intermediate step).
        private void SetDateRange(int preset, DateTime? from, DateTime? to)
        {
            // Fields are written directly; the caller decides when to run ApplyFilter.
            _datePreset = preset;
            _filterFrom = from;
            _filterTo = to;
            RaiseDateFilter();
        }

        private void RaiseDateFilter()
        {
            Raise(nameof(DatePreset));
            Raise(nameof(FilterFrom));
            Raise(nameof(FilterTo));
            Raise(nameof(DateLabel));
            Raise(nameof(HasDateFilter));
        }

        public bool HasDateFilter => _datePreset != DateFilterNone;

        // What the date filter button shows: the preset's name, or for a custom range its From -> To.
        public string DateLabel
        {
            get
            {
                switch (_datePreset)
                {
                    case DateFilterToday: return "Today";
                    case DateFilterLastWeek: return "Last 7 days";
                    case DateFilterLastMonth: return "Last 30 days";
                    case DateFilterThisYear: return "This year";
                    case DateFilterCustom:
                        // A custom range with only one end shows "From …" or "To …"; with neither
                        // end it reads like no filter.
                        if (_filterFrom != null && _filterTo != null) return ShortDate(_filterFrom.Value) + " to " + ShortDate(_filterTo.Value);
                        if (_filterFrom != null) return "From " + ShortDate(_filterFrom.Value);
                        if (_filterTo != null) return "To " + ShortDate(_filterTo.Value);
                        return "Any date";
                    default: return "Any date";
                }
            }
        }

        private static string ShortDate(DateTime date)
        {
            // The year is shown only for dates outside the current year.
            return date.ToString(date.Year == DateTime.Today.Year ? "d MMM" : "d MMM yyyy", CultureInfo.CurrentCulture);
        }

        // Newest / Oldest / Longest / Name / Messenger: 0..4. Newest and Oldest group by day,
        // Messenger groups by app.
        public int SortIndex
        {
            get { return _sortIndex; }
            set
            {
                // GroupMode is derived from the sort, so both labels are raised before the list is
                // rebuilt with its new grouping.
                if (!Set(ref _sortIndex, value, nameof(SortIndex))) return;
                Raise(nameof(SortLabel));
                Raise(nameof(GroupMode));
                ApplyFilter();
            }
        }

        /// <summary>
        /// An out-of-range index shows the first label, which matches the newest-first order
        /// ApplyFilter falls back to.
        /// </summary>
        public string SortLabel => (_sortIndex >= 0 && _sortIndex < SortLabels.Length) ? SortLabels[_sortIndex] : SortLabels[0];

        public ListGroupMode GroupMode
        {
            get
            {
                // Date sorts group rows by day, and ApplyFilter then shows only the time on each
                // row.
                if (_sortIndex == SortIndexNewest || _sortIndex == SortIndexOldest)
                    return ListGroupMode.Day;
                if (_sortIndex == SortIndexMessenger)
                    return ListGroupMode.Messenger;
                return ListGroupMode.None;
            }
        }

        // ----- apps filter -----
        public bool HasAppsFilter => MessengerOptions.Any(o => o.IsChecked);

        public string AppsLabel
        {
            get
            {
                // Shows up to two app names joined by commas; three or more ticked apps show a
                // count such as "3 apps".
                var ticked = MessengerOptions.Where(o => o.IsChecked).Select(o => o.Name).ToList();
                if (ticked.Count == 0) return "All apps";
                if (ticked.Count <= 2) return string.Join(", ", ticked);
                return ticked.Count + " apps";
            }
        }

        /// <summary>
        /// Compared ignoring case, as in RebuildMessengerOptions; an empty set means every app
        /// passes.
        /// </summary>
        private HashSet<string> CheckedApps()
        {
            return new HashSet<string>(MessengerOptions.Where(o => o.IsChecked).Select(o => o.Name), StringComparer.OrdinalIgnoreCase);
        }

        private void UntickApps()
        {
            _suppressFilter = true;
            try { foreach (var o in MessengerOptions) o.IsChecked = false; }
            finally { _suppressFilter = false; }
            // Labels are raised once here, since each option's own handler was suppressed.
            RaiseAppsFilter();
        }

        private void RaiseAppsFilter()
        {
            Raise(nameof(AppsLabel));
            Raise(nameof(HasAppsFilter));
        }

        // ----- window title -----
        public string WindowTitle => Selected != null
            ? "Desktop call recorder — " + Selected.Title
            : "Desktop call recorder";

        // ----- transcription -----
        public bool IsTranscribing
        {
            get { return _isTranscribing; }
            private set
            {
                if (Set(ref _isTranscribing, value, nameof(IsTranscribing)))
                {
                    Raise(nameof(TranscribeButtonText));
                    // Several commands' can-execute predicates read IsTranscribing, so WPF is
                    // asked to re-query them.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public int TranscribeProgress
        {
            get { return _transcribeProgress; }
            private set { if (Set(ref _transcribeProgress, value, nameof(TranscribeProgress))) Raise(nameof(TranscribeButtonText)); }
        }

        /// <summary>
        /// While running, the button shows the progress; otherwise it reads Re-transcribe when the
        /// selected call already has a transcript.
        /// </summary>
        public string TranscribeButtonText => IsTranscribing
            ? string.Format("Transcribing… {0}%", TranscribeProgress)
            : (Selected?.HasTranscript == true ? "Re-transcribe" : "Transcribe");

        // ---------------------------------------------------------------------
        //   The transcription service is cached and rebuilt only when its
        //   settings key changes; the last one is disposed in Dispose().
        // ---------------------------------------------------------------------
        private ITranscriptionService GetTranscriptionService(TranscriptionSettings settings)
        {
            // The previous service is disposed before its replacement is created, so at most one
            // cached instance exists.
            string key = settings.ServiceKey;
            if (_transcriptionService == null || key != _transcriptionServiceKey)
            {
                (_transcriptionService as IDisposable)?.Dispose();
                _transcriptionService = TranscriptionServiceFactory.Create(settings.ToOptions(), line => Log("Transcription: " + line), null);
                _transcriptionServiceKey = key;
            }
            return _transcriptionService;
        }

        /// <summary>
        /// Selecting the row first makes it the loaded call, so its transcript shows when the run
        /// finishes.
        /// </summary>
        private async Task TranscribeRowAsync(RecordingItemViewModel item)
        {
            if (item == null) return;
            if (item != Selected) Selected = item;
            await TranscribeAsync(item);
        }

        private async Task TranscribeAsync(RecordingItemViewModel item, bool automatic = false)
        {
            // Only one transcription runs at a time; a request made while one is running is
            // ignored, not queued.
            if (item == null || IsTranscribing) return;

            IsTranscribing = true;
            TranscribeProgress = 0;
            item.IsTranscribing = true;
            item.TranscribeProgress = 0;

            var settings = TranscriptionSettings.Load();
            Log("Transcription start (" + (automatic ? "auto" : "manual") + "): '" + item.Path + "', model " + settings.Model
                + ", language " + settings.Language + ", "
                + (TranscriptionLimitSeconds == null ? "Pro" : string.Format("free, limit {0} s", TranscriptionLimitSeconds)));
            var stopwatch = Stopwatch.StartNew();
            string failure = null;
            // The run captures path and contact label at start; renames and deletes reach it
            // through _runningTranscription and retarget or cancel it.
            var run = new TranscriptionRun(item.Path, item.ContactLabel, settings.EffectiveMyName);
            _runningTranscription = run;
            try
            {
                var service = GetTranscriptionService(settings);
                // Progress<T> reports on the context it was created on, here the UI thread, so
                // both bound properties may be set directly.
                var progress = new Progress<int>(pct =>
                {
                    TranscribeProgress = pct;
                    item.TranscribeProgress = pct;
                });
                // The service call starts on a worker thread so that the UI thread is not blocked
                // while it runs; the free-version limit is passed with it.
                var result = await Task.Run(() => service.TranscribeAsync(run.AudioPath, settings.EffectiveMyName, run.StartContactLabel,
                                                                          progress, run.Token, TranscriptionLimitSeconds));
                // Any commit outcome other than Written is reported as a cancellation, with no
                // failure message.
                if (TranscriptCommit.Commit(run, result, null) == TranscriptCommitOutcome.Written)
                {
                    Log(string.Format("Transcription finished in {0:0} s: '{1}'", stopwatch.Elapsed.TotalSeconds, run.AudioPath));
                    return;
                }
                ReportTranscriptionCancelled(run, stopwatch.Elapsed);
            }
            catch (Exception) when (run.IsCancelled)
            {
                ReportTranscriptionCancelled(run, stopwatch.Elapsed);
            }
            catch (Exception ex)
            {
                failure = "Transcription failed: " + ex.Message;
                Status = failure;
                Log(string.Format("Transcription failed after {0:0} s: '{1}': {2}", stopwatch.Elapsed.TotalSeconds, run.AudioPath, ex));
            }
            finally
            {
                // Cleared only when it still points at this run, so a newer run's reference is
                // never dropped.
                if (_runningTranscription == run) _runningTranscription = null;
                run.Dispose();
                item.IsTranscribing = false;
                IsTranscribing = false;
                // The rescan picks up the new .srt. Because the row's SrtPath changes, ApplyScan
                // builds a new row object and the call is reloaded; the failure message is set
                // again because the rescan overwrites Status with the list summary.
                Rescan();
                if (failure != null) Status = failure;
                // Chains the next queued automatic transcription after this one ends, whatever the
                // outcome.
                TryStartNextAutoTranscription();
            }
        }

        private void ReportTranscriptionCancelled(TranscriptionRun run, TimeSpan elapsed)
        {
            Status = "Transcription cancelled: " + Path.GetFileName(run.AudioPath) + " was removed.";
            Log(string.Format("Transcription cancelled after {0:0} s (recording removed): '{1}'", elapsed.TotalSeconds, run.AudioPath));
        }

        /// <summary>
        /// Cancels the running transcription if it belongs to this path, and removes the path from
        /// the automatic queue. A Queue cannot remove an item from the middle, so it is rebuilt
        /// from the remaining paths in their original order.
        /// </summary>
        private void CancelTranscriptionFor(string path)
        {
            var run = _runningTranscription;
            if (run != null && run.IsFor(path) && !run.IsCancelled)
            {
                Log("Transcription cancel requested (recording removed): '" + path + "'");
                run.Cancel();
            }

            if (_autoTranscribeQueue.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                var remaining = _autoTranscribeQueue.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToList();
                _autoTranscribeQueue.Clear();
                foreach (var p in remaining) _autoTranscribeQueue.Enqueue(p);
            }
        }

        // ----- edit mode -----
        public bool IsEditMode
        {
            get { return _isEditMode; }
            private set => Set(ref _isEditMode, value, nameof(IsEditMode));
        }

        // ----- waveform -----
        public WaveformData Waveform
        {
            get { return _waveform; }
            private set => Set(ref _waveform, value, nameof(Waveform));
        }

        public bool IsWaveformLoading
        {
            get { return _isWaveformLoading; }
            private set => Set(ref _isWaveformLoading, value, nameof(IsWaveformLoading));
        }

        // ----- plain properties -----
        public string FolderPath
        {
            get { return _folderPath; }
            set => Set(ref _folderPath, value, nameof(FolderPath));
        }

        public string Status
        {
            get { return _status; }
            set => Set(ref _status, value, nameof(Status));
        }

        // ----- selection -----
        public RecordingItemViewModel Selected
        {
            get { return _selected; }
            set
            {
                var previous = _selected;
                // Set returns only when the value really changes, so reselecting the current row
                // reloads nothing.
                if (!Set(ref _selected, value, nameof(Selected))) return;
                previous?.CloseTitleEditor();   // switching the call reverts an open inline rename — no orphan edit box on another row
                IsContactNameEditing = false;

                Raise(nameof(WindowTitle));
                // Skipped while ApplyFilter refills the list; ApplyFilter reloads the transcript
                // itself when the selection ends up unchanged.
                if (!_suppressSelectionLoad)
                    LoadSelected();
            }
        }

        public bool IsPlaying
        {
            get { return _isPlaying; }
            set { if (Set(ref _isPlaying, value, nameof(IsPlaying))) Raise(nameof(TimeLabel)); }
        }

        public double PositionSec
        {
            get { return _positionSec; }
            set
            {
                // Bindings write here on every drag step. Only a jump of more than half a second
                // from the player's position seeks: with the player at 10.0 s, 10.3 does not seek
                // but 15 does.
                if (!Set(ref _positionSec, value, nameof(PositionSec))) return;
                Raise(nameof(TimeLabel));
                if (!_suppressSeek && Math.Abs(value - _player.PositionSec) > 0.5)
                {
                    _player.Seek(value);
                    HighlightAt(value);
                }
            }
        }

        public double DurationSec
        {
            get { return _durationSec; }
            set
            {
                if (!Set(ref _durationSec, value, nameof(DurationSec))) return;
                Raise(nameof(TimeLabel));
                // The duration feeds the limit notice, which compares it against the limit.
                RaiseLimitNotice();
            }
        }

        // ----- free-version transcription limit -----
        public int? TranscriptionLimitSeconds
        {
            get { return _transcriptionLimitSeconds; }
            set { if (Set(ref _transcriptionLimitSeconds, value, nameof(TranscriptionLimitSeconds))) RaiseLimitNotice(); }
        }

        /// <summary>
        /// The notice shows only in the free version and only for a call that has transcript lines.
        /// </summary>
        public bool ShowTranscriptionLimitNotice => TranscriptionLimitSeconds != null && HasTranscript;

        public string TranscriptionLimitNoticeText
        {
            get
            {
                if (TranscriptionLimitSeconds == null) return string.Empty;
                int limit = TranscriptionLimitSeconds.Value;
                // A likely cut transcript gets a different wording from the general notice.
                if (IsTranscriptLikelyLimited(limit))
                    return "Transcription stopped at " + Fmt(limit) + " — the free version transcribes the first " + Fmt(limit) + " of each call. Get Pro for full transcripts.";
                return "Free version transcribes the first " + Fmt(limit) + " of each call. Get Pro for unlimited transcripts.";
            }
        }

        /// <summary>
        /// With a 180 s limit, a 300 s call whose last cue ends at 182 s counts as cut, since 182
        /// is within 185. A 183 s call never counts, being within the 5 s margin. With no lines at
        /// all it never counts.
        /// </summary>
        private bool IsTranscriptLikelyLimited(int limitSeconds)
        {
            if (DurationSec <= limitSeconds + LimitDetectMarginSec) return false;
            if (TranscriptLines.Count == 0) return false;

            double lastEnd = 0d;
            foreach (var line in TranscriptLines)
                if (line.EndSec > lastEnd) lastEnd = line.EndSec;
            return lastEnd <= limitSeconds + LimitDetectMarginSec;
        }

        private void RaiseLimitNotice()
        {
            Raise(nameof(ShowTranscriptionLimitNotice));
            Raise(nameof(TranscriptionLimitNoticeText));
        }

        public void SetProUnlimited(bool isPro)
        {
            // Pro removes the limit; otherwise the free limit of 180 s applies again.
            TranscriptionLimitSeconds = isPro ? (int?)null : 180;
        }

        /// <summary>
        /// Play speed, passed to <see cref="PlaybackService"/>. The label shows the factor with two decimals ("0.50×").
        /// </summary>
        public double Speed
        {
            get { return _speed; }
            set
            {
                if (!Set(ref _speed, value, nameof(Speed))) return;
                // The player gets the value only after Set confirms a change.
                _player.Speed = value;
                Raise(nameof(SpeedLabel));
            }
        }

        public string SpeedLabel => string.Format("{0:0.00}×", _speed);

        /// Volume gain, shown as a percentage.
        public double Gain
        {
            get { return _gain; }
            set
            {
                if (!Set(ref _gain, value, nameof(Gain))) return;
                _player.Gain = value;
                Raise(nameof(GainLabel));
            }
        }

        /// <summary>
        /// A gain of 1.25 shows as "125%".
        /// </summary>
        public string GainLabel => (_gain * 100.0).ToString("0") + "%";

        /// <summary>
        /// Mono downmix — setting it writes through to PlayerSettings.
        /// </summary>
        public bool MixToMono
        {
            get { return _mixToMono; }
            set
            {
                if (!Set(ref _mixToMono, value, nameof(MixToMono))) return;
                _player.MixToMono = value;
                // A failed save is only logged; the new mono setting still applies to the player
                // for this session.
                try { PlayerSettings.Update(s => s.MixToMono = value); }
                catch (Exception ex) { Log("Saving player settings failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Both times use Fmt, so hours appear only once a time reaches one hour.
        /// </summary>
        public string TimeLabel => Fmt(_positionSec) + " / " + Fmt(_durationSec);
        public bool HasTranscript => TranscriptLines.Count > 0;

        public ObservableCollection<RecordingItemViewModel> Recordings { get; } = new ObservableCollection<RecordingItemViewModel>();

        public ObservableCollection<TranscriptLineViewModel> TranscriptLines { get; } = new ObservableCollection<TranscriptLineViewModel>();

        // ----- filter / grouping -----
        public ObservableCollection<MessengerOption> MessengerOptions { get; } = new ObservableCollection<MessengerOption>();

        // ----- scanning -----
        public event Action<RecordingItemViewModel> RecordingAdded;

        /// <summary>
        /// Scans on the calling thread. Bumping the generation makes any background scan still
        /// running drop its result when it finishes.
        /// </summary>
        public void Rescan(string preferPath = null)
        {
            _scanGeneration++;
            ApplyScan(RecordingScanner.Scan(FolderPath), preferPath);
        }

        /// <summary>
        /// async void, so every exception from the scan must be caught here. The folder is captured
        /// before the await because FolderPath can change while the scan runs.
        /// </summary>
        private async void RescanInBackground()
        {
            int generation = ++_scanGeneration;
            string folder = FolderPath;
            List<RecordingInfo> infos;
            try
            {
                infos = await Task.Run(() => RecordingScanner.Scan(folder));
            }
            catch (Exception ex)
            {
                Log("Background rescan failed: " + ex.Message);
                return;
            }
            // A newer scan, foreground or background, has started meanwhile; its result wins.
            if (generation != _scanGeneration) return;
            ApplyScan(infos, null);
        }

        private void ApplyScan(List<RecordingInfo> infos, string preferPath)
        {
            // A transcription whose audio file no longer exists on disk is cancelled, even when
            // the watcher did not report the delete.
            var running = _runningTranscription;
            if (running != null && !running.IsCancelled && !File.Exists(running.AudioPath))
                CancelTranscriptionFor(running.AudioPath);

            // Paths from before the scan, used afterwards to tell which recordings are new.
            var previousPaths = new HashSet<string>(_allItems.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
            // Captured before _allItems is cleared, because the rows are about to be rebuilt.
            var transcribing = _allItems.FirstOrDefault(r => r.IsTranscribing);
            _allItems.Clear();
            foreach (var info in infos)
            {
                // The selected row object is reused only when both the audio path and the .srt
                // path are unchanged. When a transcript appears or moves, a new object is made, so
                // the selection changes and the call is loaded again. The row being transcribed is
                // kept the same way, because the running transcription reports its progress to it.
                if (Selected != null
                    && string.Equals(info.Path, Selected.Path, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(info.SrtPath, Selected.SrtPath, StringComparison.OrdinalIgnoreCase))
                {
                    _allItems.Add(Selected);
                }
                else if (transcribing != null
                    && string.Equals(info.Path, transcribing.Path, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(info.SrtPath, transcribing.SrtPath, StringComparison.OrdinalIgnoreCase))
                {
                    _allItems.Add(transcribing);
                }
                else
                {
                    // Each new row gets callbacks to set Status and to rename through
                    // RenameRecording.
                    _allItems.Add(new RecordingItemViewModel(info, s => Status = s, (it, title) => RenameRecording(it, title)));
                }
            }

            RebuildMessengerOptions();
            Raise(nameof(HasRecordings));
            // Filtering after the options are rebuilt means a ticked app that no longer exists in
            // the folder no longer filters.
            ApplyFilter(preferPath);

            // Only later scans announce new recordings. RecordingAdded gets the first new row in
            // sorted order among those that passed the filters, while every new row, visible or
            // not, is offered to the automatic queue.
            if (_initialScanDone)
            {
                var added = _allItems.Where(r => !previousPaths.Contains(r.Path)).ToList();
                var firstVisible = Recordings.FirstOrDefault(r => !previousPaths.Contains(r.Path));
                if (firstVisible != null) RecordingAdded?.Invoke(firstVisible);
                foreach (var r in added) QueueAutoTranscription(r);
            }
            _initialScanDone = true;
            // Also runs after the first scan, so items still queued from before are retried when
            // the file becomes ready.
            TryStartNextAutoTranscription();
        }

        // ---------------------------------------------------------------------
        //   AUTOMATIC TRANSCRIPTION: recordings a rescan newly finds are queued
        //   (when the setting is on) and transcribed one at a time, once the
        //   recorder no longer holds the file open.
        // ---------------------------------------------------------------------
        private void QueueAutoTranscription(RecordingItemViewModel item)
        {
            // Rows that already have a transcript, duplicates, and every row when the setting is
            // off are all skipped.
            if (item == null || item.HasTranscript) return;
            if (!TranscriptionSettings.Load().AutoTranscribeNewRecordings) return;
            if (_autoTranscribeQueue.Contains(item.Path, StringComparer.OrdinalIgnoreCase)) return;

            _autoTranscribeQueue.Enqueue(item.Path);
            TryStartNextAutoTranscription();
        }

        /// <summary>
        /// An exclusive open fails while another process, such as the recorder still writing, holds
        /// the file, so the recording is treated as not ready.
        /// </summary>
        private static bool IsFileReady(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// async void, started from scans, queueing and the end of each transcription. Items gone
        /// from the list or already transcribed are dropped from the head. A head that is not ready
        /// stays queued until the next trigger, since nothing here retries on a timer.
        /// </summary>
        private async void TryStartNextAutoTranscription()
        {
            if (IsTranscribing) return;

            while (_autoTranscribeQueue.Count > 0)
            {
                string path = _autoTranscribeQueue.Peek();
                var next = _allItems.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
                if (next == null || next.HasTranscript)
                {
                    _autoTranscribeQueue.Dequeue();
                    continue;
                }
                if (!IsFileReady(next.Path)) return;

                _autoTranscribeQueue.Dequeue();
                // Only one item starts per call; TranscribeAsync calls this method again in its
                // finally block, which works through the rest of the queue.
                await TranscribeAsync(next, true);
                return;
            }
        }

        /// <summary>
        /// Recounts rows per app, with a missing app counted under an empty name and names merged
        /// ignoring case, then lists them in alphabetical order.
        /// </summary>
        private void RebuildMessengerOptions()
        {
            var counts = _allItems
                .GroupBy(r => r.Messenger ?? "", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            var names = counts.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

            MessengerOptions.Clear();
            foreach (var name in names)
            {
                if (!_messengerOptionCache.TryGetValue(name, out var option))
                {
                    option = new MessengerOption
                    {
                        Name = name,
                        Icon = MessengerCatalog.IconFor(name),
                        Brush = MessengerCatalog.BrushFor(name)
                    };
                    // Attached once when the option is created; a tick or untick by the user
                    // refreshes the labels and filters the list.
                    option.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName != nameof(MessengerOption.IsChecked) || _suppressFilter) return;
                        RaiseAppsFilter();
                        ApplyFilter();
                    };
                    _messengerOptionCache[name] = option;
                }
                // Count is refreshed on cached options too, because it changes with every scan.
                option.Count = counts[name];
                MessengerOptions.Add(option);
            }
            RaiseAppsFilter();
        }

        /// <summary>
        /// Rebuilds Recordings from _allItems: it clears earlier hit state, marks name hits,
        /// applies text, date and app filters, sorts, refills the list, restores the selection and
        /// schedules the transcript scan. preferPath overrides the current selection as the row to
        /// keep selected.
        /// </summary>
        private void ApplyFilter(string preferPath = null)
        {
            if (_suppressFilter) return;

            string targetPath = preferPath ?? Selected?.Path;
            IEnumerable<RecordingItemViewModel> query = _allItems;
            string text = (_filterText ?? "").Trim();
            bool searchActive = text.Length > 0;

            // Hit state from the previous query is cleared on every row, including rows that will
            // be filtered out, so stale snippets never show.
            foreach (var r in _allItems)
            {
                if (r.SearchSnippet != null) r.SearchSnippet = null;
                if (r.NameHighlight != null) r.NameHighlight = null;
                r.IsNameHit = false;
                r.IsTranscriptHit = false;
            }

            if (searchActive)
            {
                foreach (var r in _allItems)
                {
                    // A name hit is a case-insensitive substring match in title, app name, file
                    // name or comment.
                    r.IsNameHit = (r.Title ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                        || (r.Messenger ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                        || Path.GetFileName(r.Path).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                        || (r.Comment ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (r.IsNameHit)
                    {
                        // The highlight is computed on DisplayTitle, so a row that matched only by
                        // app name, file name or comment can be a hit without any highlighted
                        // range.
                        var ranges = TranscriptSearchService.FindRanges(r.DisplayTitle, text);
                        if (ranges.Count > 0) r.NameHighlight = new LineFindHighlight(ranges, -1);
                        AttachNoteSnippet(r, text);
                    }
                }
            }

            if (searchActive)
                query = query.Where(r => _searchScope != 2 && r.IsNameHit);
            if (_filterFrom != null)
                query = query.Where(r => r.DateTimeOfCall >= _filterFrom.Value.Date);
            if (_filterTo != null)
                query = query.Where(r => r.DateTimeOfCall < _filterTo.Value.Date.AddDays(1));

            var apps = CheckedApps();
            if (apps.Count > 0)
                query = query.Where(r => apps.Contains(r.Messenger ?? ""));

            IEnumerable<RecordingItemViewModel> ordered;
            // Every sort except Oldest breaks ties newest first; CompareForSort has to order rows
            // the same way, since transcript hits are inserted into this list later.
            switch (_sortIndex)
            {
                case SortIndexOldest:
                    ordered = query.OrderBy(r => r.DateTimeOfCall);
                    break;
                case SortIndexLongest:
                    ordered = query.OrderByDescending(r => r.Info.Length).ThenByDescending(r => r.DateTimeOfCall);
                    break;
                case SortIndexName:
                    ordered = query.OrderBy(r => r.DisplayTitle, StringComparer.OrdinalIgnoreCase).ThenByDescending(r => r.DateTimeOfCall);
                    break;
                case SortIndexMessenger:
                    ordered = query.OrderBy(r => r.Messenger, StringComparer.OrdinalIgnoreCase).ThenByDescending(r => r.DateTimeOfCall);
                    break;
                default:
                    ordered = query.OrderByDescending(r => r.DateTimeOfCall);
                    break;
            }

            var sorted = ordered.ToList();
            DateTime today = DateTime.Today;
            bool timeOnly = GroupMode == ListGroupMode.Day;
            foreach (var r in sorted)
            {
                r.SetDayGroup(today);
                r.ShowTimeOnly = timeOnly;
            }

            // The row to keep selected has to be in the filtered list; if it was filtered out, the
            // first row is taken further down.
            var target = targetPath == null
                ? null
                : sorted.FirstOrDefault(r => string.Equals(r.Path, targetPath, StringComparison.OrdinalIgnoreCase));

            _suppressSelectionLoad = true;
            try
            {
                Recordings.Clear();
                foreach (var r in sorted) Recordings.Add(r);
            }
            finally { _suppressSelectionLoad = false; }

            // The summary changes to "N of M" whenever any filter is active; the transcript scan
            // later replaces it with a line count.
            bool filtered = text.Length > 0 || _filterFrom != null || _filterTo != null || apps.Count > 0;
            string summary;
            if (_allItems.Count == 0)
                summary = "No recordings yet";
            else if (filtered)
                summary = string.Format("{0} of {1} recordings match the filter.", sorted.Count, _allItems.Count);
            else
                summary = string.Format("{0} · {1} with transcript", Plural(sorted.Count, "recording"), sorted.Count(r => r.HasTranscript));
            _summaryStatus = summary;
            Status = summary;

            var previous = Selected;
            // Falls back to the first row, or to null on an empty list, which clears the player.
            Selected = target ?? sorted.FirstOrDefault();
            // When the row stays selected, the Selected setter does nothing, so the transcript is
            // reloaded here to refresh the find bar seeding. It is skipped in edit mode so that
            // unsaved edits are not lost.
            if (Selected == previous && Selected != null && !IsEditMode)
                ReloadTranscriptLines();

            // A find bar that was opened only because of the search text closes when that text is
            // cleared.
            if (!searchActive && _findSeededFromSearch)
            {
                _findSeededFromSearch = false;
                CloseFind();
            }

            UpdateSearchCounts();
            Raise(nameof(IsSearchActive));
            // Called on every pass, so any scan that is running or pending is cancelled even when
            // the search stays the same.
            ScheduleTranscriptScan(searchActive, text);
        }

        // ----- search -----
        public bool IsSearchActive => (_filterText ?? "").Trim().Length > 0;

        public int SearchScope
        {
            get { return _searchScope; }
            set { if (Set(ref _searchScope, value, nameof(SearchScope))) ApplyFilter(); }
        }

        /// <summary>
        /// Counts are rows, not lines; 1 gives the singular form.
        /// </summary>
        public string SearchCounterText => _allCount == 1 ? "1 result" : string.Format("{0} results", _allCount);
        public string AllChipText => string.Format("All ({0})", _allCount);
        public string NamesChipText => string.Format("Names ({0})", _namesCount);
        public string TranscriptsChipText => string.Format("Transcripts ({0})", _transcriptsCount);

        /// <summary>
        /// Counts every row that passes the date and app filters, whatever the chip scope is. A row
        /// that is both a name hit and a transcript hit counts once in All.
        /// </summary>
        private void UpdateSearchCounts()
        {
            _allCount = 0;
            _namesCount = 0;
            _transcriptsCount = 0;
            if (IsSearchActive)
            {
                foreach (var r in _allItems)
                {
                    if (!PassesNonTextFilters(r)) continue;
                    if (r.IsNameHit) _namesCount++;
                    if (r.IsTranscriptHit) _transcriptsCount++;
                    if (r.IsNameHit || r.IsTranscriptHit) _allCount++;
                }
            }
            Raise(nameof(SearchCounterText));
            Raise(nameof(AllChipText));
            Raise(nameof(NamesChipText));
            Raise(nameof(TranscriptsChipText));
        }

        /// <summary>
        /// Each keystroke cancels the running scan and restarts the 300 ms timer, so typing "abc"
        /// quickly starts a single scan for "abc". An empty search stops here, having only
        /// cancelled.
        /// </summary>
        private void ScheduleTranscriptScan(bool searchActive, string queryText)
        {
            _searchCts?.Cancel();
            if (_searchDebounce == null)
            {
                _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                _searchDebounce.Tick += (_, __) =>
                {
                    _searchDebounce.Stop();
                    StartTranscriptScan();
                };
            }
            _searchDebounce.Stop();
            if (!searchActive) return;

            _pendingScanQuery = queryText;
            Status = _summaryStatus + "  Searching calls…";
            _searchDebounce.Start();
        }

        private void StartTranscriptScan()
        {
            string queryText = _pendingScanQuery;
            // The timer may fire after the filter text changed again; a query that no longer
            // matches the trimmed filter text is dropped.
            if (string.IsNullOrEmpty(queryText) || !string.Equals(queryText, (_filterText ?? "").Trim(), StringComparison.Ordinal))
                return;

            _searchCts?.Cancel();
            var cts = new CancellationTokenSource();
            _searchCts = cts;
            var token = cts.Token;
            // Candidates are taken on the UI thread before the worker starts; only rows with a
            // transcript that pass the date and app filters are searched.
            var candidates = _allItems.Where(r => r.HasTranscript && PassesNonTextFilters(r)).ToList();
            var dispatcher = _uiDispatcher;
            // Both counters are changed only inside dispatcher callbacks, so they are touched by
            // the UI thread alone.
            int matchedCalls = 0;
            int matchedLines = 0;

            Task.Run(() =>
            {
                try
                {
                    // Up to four .srt files are searched at once; cancelling the token stops new
                    // rows from starting.
                    Parallel.ForEach(candidates, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = 4 }, row =>
                    {
                        var matches = _transcriptSearch.Search(row.SrtPath, queryText);
                        if (matches.Count == 0 || token.IsCancellationRequested) return;
                        // Results are applied on the UI thread, and a result that arrives after
                        // cancellation is dropped there.
                        dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (token.IsCancellationRequested) return;
                            ApplyScanResult(row, queryText, matches);
                            matchedCalls++;
                            matchedLines += matches.Count;
                        }));
                    });
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Posted after every row result has been queued, so by the time it runs the
                // counters include all of them.
                dispatcher.BeginInvoke((Action)(() =>
                {
                    if (token.IsCancellationRequested) return;
                    string head = string.Format("{0} of {1} recordings match the filter", Recordings.Count, _allItems.Count);
                    Status = _summaryStatus = matchedLines > 0
                        ? string.Format("{0} — {1} matching line(s) in {2} call(s).", head, matchedLines, matchedCalls)
                        : head + " — no matches inside calls.";
                }));
            });
        }

        /// <summary>
        /// Applies the same whole-day date bounds and app set as ApplyFilter, without the text.
        /// </summary>
        private bool PassesNonTextFilters(RecordingItemViewModel r)
        {
            if (_filterFrom != null && r.DateTimeOfCall < _filterFrom.Value.Date) return false;
            if (_filterTo != null && r.DateTimeOfCall >= _filterTo.Value.Date.AddDays(1)) return false;
            var apps = CheckedApps();
            return apps.Count == 0 || apps.Contains(r.Messenger ?? "");
        }

        private static string Plural(int count, string noun)
        {
            // One gives "1 recording", and any other count, zero included, takes the plural.
            return count == 1 ? "1 " + noun : count + " " + noun + "s";
        }

        /// <summary>
        /// Marks the row as a transcript hit and shows its first cue match as a snippet, replacing
        /// any note snippet. The row enters the list only if the scope allows transcript hits and
        /// it is not already listed as a name hit.
        /// </summary>
        private void ApplyScanResult(RecordingItemViewModel row, string queryText, List<TranscriptCueMatch> matches)
        {
            row.IsTranscriptHit = true;
            row.SearchSnippet = FirstTranscriptSnippet(row, queryText, matches);
            UpdateSearchCounts();
            if (_searchScope == 1) return;
            if (Recordings.Contains(row)) return;

            // Walks past every row that sorts before or equal to the new one, so among equal rows
            // it is placed last.
            int index = 0;
            while (index < Recordings.Count && CompareForSort(Recordings[index], row) <= 0) index++;
            Recordings.Insert(index, row);
        }

        /// <summary>
        /// Returns a negative number when a belongs above b. For Newest, when a is later than b,
        /// b.CompareTo(a) is negative, so a comes first.
        /// </summary>
        private int CompareForSort(RecordingItemViewModel a, RecordingItemViewModel b)
        {
            int newestFirst = b.DateTimeOfCall.CompareTo(a.DateTimeOfCall);
            switch (_sortIndex)
            {
                case SortIndexOldest:
                    return -newestFirst;
                case SortIndexLongest:
                    int byLength = b.Info.Length.CompareTo(a.Info.Length);
                    return byLength == 0 ? newestFirst : byLength;
                case SortIndexName:
                    int byName = StringComparer.OrdinalIgnoreCase.Compare(a.DisplayTitle, b.DisplayTitle);
                    return byName == 0 ? newestFirst : byName;
                case SortIndexMessenger:
                    int byMessenger = StringComparer.OrdinalIgnoreCase.Compare(a.Messenger, b.Messenger);
                    return byMessenger == 0 ? newestFirst : byMessenger;
                default:
                    return newestFirst;
            }
        }

        /// <summary>
        /// Only a comment that contains the query gets a note snippet; title and file name hits
        /// have none.
        /// </summary>
        private void AttachNoteSnippet(RecordingItemViewModel row, string queryText)
        {
            if ((row.Comment ?? "").IndexOf(queryText, StringComparison.OrdinalIgnoreCase) < 0) return;
            row.SearchSnippet = NoteSnippet(row, queryText);
        }

        /// <summary>
        /// A note has no time in the call, so the snippet's start is -1.
        /// </summary>
        private static SearchSnippetViewModel NoteSnippet(RecordingItemViewModel row, string queryText)
        {
            string excerpt = BuildExcerpt(row.Comment, queryText);
            return new SearchSnippetViewModel(row, SearchSnippetKind.Note, queryText, excerpt,
                new LineFindHighlight(TranscriptSearchService.FindRanges(excerpt, queryText), -1), -1d);
        }

        /// <summary>
        /// Only the first matching cue is shown; its start time lets OpenSnippet seek there.
        /// </summary>
        private static SearchSnippetViewModel FirstTranscriptSnippet(RecordingItemViewModel row, string queryText, List<TranscriptCueMatch> matches)
        {
            var first = matches[0];
            string excerpt = BuildExcerpt(first.Cue.Text, queryText);
            return new SearchSnippetViewModel(row, SearchSnippetKind.Cue, queryText, excerpt,
                new LineFindHighlight(TranscriptSearchService.FindRanges(excerpt, queryText), -1), first.Cue.Start.TotalSeconds);
        }

        /// <summary>
        /// Keeps 35 characters before the hit. For 300 characters with the hit at 200, start is 165
        /// and length 110, with an ellipsis on both sides; a hit at 10 starts at 0 with no leading
        /// ellipsis. When the query is not found, the excerpt is taken from the start.
        /// </summary>
        private static string BuildExcerpt(string text, string queryText)
        {
            text = (text ?? "").Trim();
            if (text.Length <= ExcerptMaxLength) return text;

            int hit = text.IndexOf(queryText, StringComparison.OrdinalIgnoreCase);
            if (hit < 0) hit = 0;
            int start = Math.Max(0, hit - 35);
            int length = Math.Min(ExcerptMaxLength, text.Length - start);
            string excerpt = text.Substring(start, length);
            if (start > 0) excerpt = "…" + excerpt;
            if (start + length < text.Length) excerpt += "…";
            return excerpt;
        }

        /// <summary>
        /// Opening a transcript snippet selects its call, moves the find bar onto its cue, seeks
        /// there and starts playing. A note snippet only selects the call.
        /// </summary>
        private void OpenSnippet(SearchSnippetViewModel snippet)
        {
            if (snippet == null) return;

            if (snippet.Kind == SearchSnippetKind.Cue)
                _pendingFindTarget = (snippet.Query, snippet.StartSec);

            // Selecting another call loads it, and ReloadTranscriptLines consumes the pending
            // target; the call already selected is not reloaded, so the target is consumed here.
            if (Selected != snippet.Owner)
                Selected = snippet.Owner;
            else
                ConsumePendingFindTarget();

            // Seeks only if the owner really became the selected call.
            if (snippet.Kind == SearchSnippetKind.Cue && Selected == snippet.Owner)
            {
                SeekTo(snippet.StartSec);
                if (!IsPlaying) PlayPause(Selected);
            }
        }

        /// <summary>
        /// Opens the find bar on the stored query and makes the hit whose line starts at the stored
        /// time the current one. A target with a negative start only sets the query.
        /// </summary>
        private void ConsumePendingFindTarget()
        {
            if (_pendingFindTarget == null) return;

            var target = _pendingFindTarget.Value;
            _pendingFindTarget = null;
            IsFindOpen = true;
            // Setting a new query recomputes the hits through the setter; an unchanged query is
            // recomputed explicitly so the hits match the freshly loaded lines.
            if (_findQuery != target.Query) FindQuery = target.Query; else RecomputeFindMatches();

            if (target.StartSec >= 0)
            {
                for (int i = 0; i < _findHits.Count; i++)
                {
                    // The line and the snippet cue both come from the same .srt, so their start
                    // times match up to rounding.
                    if (Math.Abs(_findHits[i].Line.StartSec - target.StartSec) < 0.0005)
                    {
                        SetFindCurrent(i);
                        return;
                    }
                }
            }
        }

        // ----- folder watching -----
        private void StartWatching()
        {
            // Bursts of watcher events restart this 800 ms timer, so a recording being written
            // yields one background scan after it goes quiet.
            _rescanDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            _rescanDebounce.Tick += (_, __) =>
            {
                _rescanDebounce.Stop();
                RescanInBackground();
            };
            // With no folder yet, no watcher is armed; the guardian arms it once the folder
            // appears.
            if (Directory.Exists(FolderPath)) ArmWatcher();

            _watcherGuardian = new DispatcherTimer { Interval = TimeSpan.FromSeconds(WatcherGuardianSeconds) };
            _watcherGuardian.Tick += (_, __) => GuardianTick();
            _watcherGuardian.Start();
        }

        /// <summary>
        /// Does nothing while the folder is unchanged and watched, or unchanged and missing. A
        /// changed folder, or an unwatched folder that now exists, gets a fresh watcher if it
        /// exists and a synchronous rescan.
        /// </summary>
        private void GuardianTick()
        {
            string current = RecorderPaths.GetCurrentRecordingsPath();
            bool folderChanged = !string.Equals(current, FolderPath, StringComparison.OrdinalIgnoreCase);
            bool exists = Directory.Exists(current);
            if (!folderChanged && _watcher != null) return;
            if (!folderChanged && !exists) return;

            FolderPath = current;
            DisposeWatcher();
            if (exists) ArmWatcher();
            Rescan();
        }

        private void ArmWatcher()
        {
            try
            {
                // Watches only the top level of the recordings folder.
                _watcher = new FileSystemWatcher(FolderPath) { IncludeSubdirectories = false };
                _watcher.Created += OnFolderChanged;
                _watcher.Deleted += OnFolderChanged;
                _watcher.Renamed += OnFolderChanged;
                _watcher.Changed += OnFolderChanged;
                _watcher.Error += OnWatcherError;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                // A watcher that could not be armed is dropped, and the guardian tries again on
                // its next tick.
                DisposeWatcher();
            }
        }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            // The error arrives on a watcher thread, so disposal is posted to the UI thread; the
            // guardian then re-arms a watcher because _watcher is null.
            Application.Current?.Dispatcher.BeginInvoke(new Action(DisposeWatcher));
        }

        private void DisposeWatcher()
        {
            _watcher?.Dispose();
            _watcher = null;
        }

        /// <summary>
        /// Runs on a watcher thread. Only .mp3 and .srt names count, compared in lower case, so an
        /// .MP3 file counts too.
        /// </summary>
        private void OnFolderChanged(object sender, FileSystemEventArgs e)
        {
            string ext = Path.GetExtension(e.Name ?? "").ToLowerInvariant();
            // A rename counts when either its old or its new name is a recording or transcript.
            string oldExt = Path.GetExtension((e as RenamedEventArgs)?.OldName ?? "").ToLowerInvariant();
            if (ext != ".mp3" && ext != ".srt" && oldExt != ".mp3" && oldExt != ".srt") return;

            // The transcription and the debounce timer are touched only on the UI thread.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e is RenamedEventArgs renamed)
                {
                    var run = _runningTranscription;
                    // A running transcription follows its file to the new name, keeping its
                    // contact label.
                    if (run != null && run.IsFor(renamed.OldFullPath))
                        run.Retarget(renamed.FullPath, null);
                }
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                {
                    CancelTranscriptionFor(e.FullPath);
                }
                _rescanDebounce.Stop();
                // Stop then Start restarts the timer's interval, so the scan waits until events
                // have been quiet for 800 ms.
                _rescanDebounce.Start();
            }));
        }

        // ----- delete -----
        private void Delete(RecordingItemViewModel item)
        {
            // Asks for confirmation, releases the file if it is playing, deletes the audio and its
            // transcript files, then removes the row and rescans in the background.
            if (item == null) return;
            if (MessageBox.Show("Delete this recording and its transcript files?\n\n" + item.Path, "Delete recording",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            var stopwatch = Stopwatch.StartNew();
            bool wasSelected = item == Selected;
            if (wasSelected)
            {
                // The player holds the file open, so it is closed before the delete.
                Stop();
                _player.Close();
                Log(string.Format("Delete: player closed in {0} ms", stopwatch.ElapsedMilliseconds));
            }

            try
            {
                string name = Path.GetFileNameWithoutExtension(item.Path);
                if (File.Exists(item.Path)) File.Delete(item.Path);
                Log(string.Format("Delete: mp3 deleted at {0} ms on thread {1}: '{2}'",
                    stopwatch.ElapsedMilliseconds, Thread.CurrentThread.ManagedThreadId, item.Path));
                // Cancelled after the audio file is gone, so a commit racing the delete finds no
                // recording to attach a transcript to.
                CancelTranscriptionFor(item.Path);
                foreach (var sidecar in TranscriptFiles.PathsFor(item.Path))
                    if (File.Exists(sidecar)) File.Delete(sidecar);
                Log(string.Format("Delete: sidecars deleted at {0} ms", stopwatch.ElapsedMilliseconds));
                Status = "Deleted " + name + ".mp3 (the recorder hides its DB row once it sees the file is gone).";
            }
            catch (Exception ex)
            {
                Status = "Could not delete: " + ex.Message;
            }

            // Clearing the selection empties the player, transcript and waveform.
            if (wasSelected) Selected = null;
            // The row is removed only when the audio file is really gone; a failed delete keeps it
            // in the list.
            if (!File.Exists(item.Path))
            {
                _allItems.Remove(item);
                Recordings.Remove(item);
                Raise(nameof(HasRecordings));
            }
            Log(string.Format("Delete: row removed at {0} ms", stopwatch.ElapsedMilliseconds));
            RescanInBackground();
        }

        // ----- loading the selected call -----
        private void LoadSelected()
        {
            // Resets edit mode, playback, highlight and position before the new call loads;
            // position 0 is written without seeking the player.
            IsEditMode = false;
            _editSnapshot = null;
            _player.Stop();
            IsPlaying = false;
            foreach (var r in Recordings) r.IsPlayingThis = false;
            TranscriptLines.Clear();
            _activeLine = null;
            SetPositionFromPlayer(0);

            // No call selected: any pending waveform load is cancelled and the transcript state is
            // raised as empty.
            if (_selected == null)
            {
                _waveformCts?.Cancel();
                Waveform = null;
                IsWaveformLoading = false;
                DurationSec = 0;
                RaiseTranscriptState();
                RecomputeFindMatches();
                return;
            }

            // Length from the recording's info is shown at once; MediaOpened replaces it when the
            // player reports a positive duration.
            DurationSec = _selected.Info.Length.TotalSeconds;
            // The transcript is loaded before the file is opened, so it still shows when the audio
            // cannot be opened.
            ReloadTranscriptLines();
            try
            {
                _player.Open(_selected.Path);
            }
            catch (Exception ex)
            {
                // After a failed open, the waveform is cleared and its pending load cancelled, so
                // it cannot show data from the call selected before.
                Status = "Cannot open " + Path.GetFileName(_selected.Path) + " — the file is empty or corrupted (" + ex.Message + ")";
                _openErrorShown = true;
                _waveformCts?.Cancel();
                Waveform = null;
                IsWaveformLoading = false;
                DurationSec = 0;
                return;
            }
            // A successful open replaces an earlier open error with the list summary.
            if (_openErrorShown)
            {
                _openErrorShown = false;
                Status = _summaryStatus;
            }
            LoadWaveformAsync(_selected.Path);
        }

        /// <summary>
        /// Re-reads the .srt of the selected call into TranscriptLines, highlights the line at the
        /// current position, and recomputes find hits. A search text seeds the find bar, and a
        /// pending snippet target is applied last so that its hit becomes the current one.
        /// </summary>
        private void ReloadTranscriptLines()
        {
            TranscriptLines.Clear();
            _activeLine = null;
            if (_selected != null && _selected.HasTranscript)
            {
                try
                {
                    // Speaker lines are built with the configured own name, which is read on every
                    // reload.
                    string myName = TranscriptionSettings.Load().EffectiveMyName;
                    foreach (var cue in SrtParser.Parse(_selected.SrtPath))
                        TranscriptLines.Add(new TranscriptLineViewModel(cue, myName));
                }
                catch (Exception ex) { Status = "Could not read transcript: " + ex.Message; }
            }
            RaiseTranscriptState();
            HighlightAt(PositionSec);
            RecomputeFindMatches();

            // A search text in the filter opens the find bar on the transcript with the same text.
            var searchText = (_filterText ?? "").Trim();
            if (searchText.Length > 0 && HasTranscript)
            {
                _findSeededFromSearch = true;
                IsFindOpen = true;
                if (_findQuery != searchText) FindQuery = searchText; else RecomputeFindMatches();
            }
            ConsumePendingFindTarget();
        }

        /// <summary>
        /// Each new load cancels the previous one. The continuation runs on the UI scheduler and
        /// returns early when its token was cancelled, so a slow build for an older call never
        /// replaces the current waveform. A failed build leaves the waveform empty.
        /// </summary>
        private void LoadWaveformAsync(string path)
        {
            _waveformCts?.Cancel();
            var cts = new CancellationTokenSource();
            _waveformCts = cts;
            Waveform = null;
            IsWaveformLoading = true;
            var ui = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Run(() => WaveformBuilder.Build(path, 2000, cts.Token)).ContinueWith(t =>
            {
                if (cts.IsCancellationRequested) return;
                IsWaveformLoading = false;
                if (t.Status == TaskStatus.RanToCompletion && t.Result != null) Waveform = t.Result;
            }, CancellationToken.None, TaskContinuationOptions.None, ui);
        }

        // ----- playback -----
        private void PlayPause(RecordingItemViewModel row)
        {
            // A row other than the selected one is selected first, which loads it and stops
            // playback, so the toggle then starts it.
            if (row != null && row != Selected) Selected = row;
            if (Selected == null) return;

            if (IsPlaying)
            {
                _player.Pause();
                IsPlaying = false;
            }
            else
            {
                _player.Play();
                IsPlaying = true;
            }
            // The row flag mirrors IsPlaying so that the list shows which call is playing.
            Selected.IsPlayingThis = IsPlaying;
        }

        /// <summary>
        /// Rewinds to 0 without a seek through PositionSec. HighlightAt(-1) finds no line, so the
        /// active line is cleared.
        /// </summary>
        private void Stop()
        {
            _player.Stop();
            IsPlaying = false;
            if (Selected != null) Selected.IsPlayingThis = false;
            SetPositionFromPlayer(0);
            HighlightAt(-1);
        }

        /// <summary>Double-click on a transcript line: seek to it.</summary>
        private void SeekToLine(TranscriptLineViewModel line)
        {
            // Ignored in edit mode, so double-clicking a line to edit it does not jump playback.
            if (line == null || Selected == null || IsEditMode) return;
            SeekTo(line.StartSec);
        }

        // ----- contact name editing -----
        public bool IsContactNameEditing
        {
            get { return _isContactNameEditing; }
            private set => Set(ref _isContactNameEditing, value, nameof(IsContactNameEditing));
        }

        public string ContactNameEdit
        {
            get { return _contactNameEdit; }
            set => Set(ref _contactNameEdit, value, nameof(ContactNameEdit));
        }

        /// <summary>
        /// The edit box starts from the current contact label.
        /// </summary>
        private void BeginContactNameEdit()
        {
            if (Selected == null) return;
            ContactNameEdit = Selected.ContactLabel;
            IsContactNameEditing = true;
        }

        /// <summary>
        /// The edit box closes first, so an empty value or no selection simply ends editing without
        /// a rename.
        /// </summary>
        private void CommitContactNameEdit()
        {
            var item = Selected;
            IsContactNameEditing = false;
            if (item == null) return;

            var newName = (ContactNameEdit ?? "").Trim();
            if (newName.Length == 0) return;

            // The new title is built from the old one with the contact name replaced, then goes
            // through the same rename path as an inline title edit.
            RenameRecording(item, ContactLabels.TitleWithContactName(item.Title, newName, item.Messenger));
        }

        /// <summary>
        /// Renames a recording: writes the title tag, moves the file with its .srt/.txt, updates the recorder
        /// database and the transcript's contact labels. Returns false if the title is empty or nothing changed,
        /// or if the title tag could not be written.
        /// </summary>
        private bool RenameRecording(RecordingItemViewModel item, string newTitle)
        {
            // Order of work: close the player, write the title tag, move the audio and sidecar
            // files, retarget a running transcription, then update the database and transcript
            // labels and reopen the player.
            if (item == null) return false;

            newTitle = (newTitle ?? "").Trim();
            if (newTitle.Length == 0) return false;

            string oldPath = item.Path;
            // The new file name is derived from the title and the call's date and time, so a title
            // change usually also moves the file.
            string targetPath = RecordingFileNames.BuildRenamedPath(oldPath, newTitle, item.DateTimeOfCall);
            bool pathWillChange = !string.Equals(targetPath, oldPath, StringComparison.OrdinalIgnoreCase);

            // Saving an unchanged title still proceeds when the path differs, which is how a
            // repeat save finishes a file move that failed earlier.
            if (string.Equals(newTitle, item.Title, StringComparison.Ordinal) && !pathWillChange)
                return false;   // was the same

            // Taken before any change, because relabelling needs the contact name that the
            // transcript currently uses.
            string oldContact = ContactLabels.FromTitle(item.Title, item.Messenger);

            // The player holds the file open: close it first, rename, then reopen at the
            // same position and resume if it was playing.
            bool isSelected = item == Selected;
            double resumeAt = 0;
            bool wasPlaying = false;
            if (isSelected)
            {
                resumeAt = PositionSec;
                wasPlaying = IsPlaying;
                _player.Close();
                IsPlaying = false;
                item.IsPlayingThis = false;
            }

            // The tag is written first. If it fails, no file is moved and nothing else changes;
            // the player is still reopened below.
            bool tagWritten = false;
            string problem = null;
            try
            {
                using (var file = TagLib.File.Create(oldPath))
                {
                    file.Tag.Title = newTitle;
                    file.Save();
                }
                tagWritten = true;
            }
            catch (Exception ex)
            {
                Status = "Could not rename — the file could not be written (" + ex.Message + "). Nothing was changed.";
            }

            if (tagWritten)
            {
                string finalPath = oldPath;
                if (pathWillChange)
                {
                    try
                    {
                        MoveFileWithRetries(oldPath, targetPath);
                        finalPath = targetPath;
                        // A sidecar is moved only when no file already exists under the new name,
                        // so an existing file is never overwritten.
                        foreach (var ext in new[] { ".srt", ".txt" })
                        {
                            string oldSidecar = Path.ChangeExtension(oldPath, ext);
                            string newSidecar = Path.ChangeExtension(targetPath, ext);
                            if (File.Exists(oldSidecar) && !File.Exists(newSidecar))
                                MoveFileWithRetries(oldSidecar, newSidecar);
                        }
                    }
                    catch (Exception ex)
                    {
                        // After a partial failure, finalPath is wherever the audio file now is, so
                        // the row and database point at a real file.
                        finalPath = File.Exists(oldPath) ? oldPath : targetPath;
                        problem = "Renamed, but the file could not be renamed on disk: " + ex.Message + " Saving the same name again retries the file rename.";
                    }
                }

                // A transcription started under the old path is pointed at the new file and the
                // new contact label.
                var run = _runningTranscription;
                if (run != null && run.IsFor(oldPath))
                    run.Retarget(finalPath, ContactLabels.FromTitle(newTitle, item.Messenger));

                // The row's info is updated before the database call; SrtPath is null when no
                // transcript exists beside the final path.
                item.Info.Title = newTitle;
                item.Info.Path = finalPath;
                string srt = Path.ChangeExtension(finalPath, ".srt");
                item.Info.SrtPath = File.Exists(srt) ? srt : null;

                // Each later step records its own problem, and a later problem overwrites an
                // earlier one in the status.
                try { RecorderDatabase.SaveRename(item.Info, oldPath); }
                catch (Exception ex) { problem = "Renamed, but the recorder database could not be updated: " + ex.Message; }

                try
                {
                    TranscriptRelabeler.Relabel(finalPath, oldContact, ContactLabels.FromTitle(newTitle, item.Messenger),
                                                TranscriptionSettings.Load().EffectiveMyName);
                }
                catch (Exception ex) { problem = "Renamed, but the transcript labels could not be updated: " + ex.Message; }

                // The row's shown title is refreshed from the updated info.
                item.RefreshTitle();
                if (isSelected)
                {
                    Raise(nameof(WindowTitle));
                    if (!IsEditMode) ReloadTranscriptLines();
                }
            }

            // Reopens from item.Path, which is the final path after a rename or the old one after
            // a failed tag write, restoring the position and resuming if it was playing.
            if (isSelected)
            {
                try
                {
                    _player.Open(item.Path);
                    if (resumeAt > 0) _player.Seek(resumeAt);
                    if (wasPlaying)
                    {
                        _player.Play();
                        IsPlaying = true;
                        item.IsPlayingThis = true;
                    }
                }
                catch (Exception ex)
                {
                    // An open failure is reported only when no earlier problem is already waiting.
                    if (problem == null) problem = "Could not re-open the recording: " + ex.Message;
                }
            }

            // Status is set only when the tag was written; otherwise the tag error set earlier
            // stays.
            if (tagWritten)
                Status = problem ?? "Renamed to \"" + newTitle + "\".";
            return tagWritten;
        }

        /// <summary>File move with retries: 5 tries, 0.2 s apart, while the file is still locked.</summary>
        private static void MoveFileWithRetries(string from, string to)
        {
            // Attempts 1 to 4 that hit an IOException sleep 200 ms and retry, so at most 0.8 s is
            // spent waiting. The fifth IOException, and any other exception, reaches the caller.
            for (int attempt = 1; ; attempt++)
            {
                try { File.Move(from, to); }
                catch (IOException) when (attempt < 5) { Thread.Sleep(200); continue; }
                break;
            }
        }

        /// <summary>
        /// Copies the lines as they stand, edits in progress included, formatted by the same
        /// plain-text writer as the saved transcript.
        /// </summary>
        private void CopyTranscript()
        {
            if (TranscriptLines.Count == 0) return;

            var snapshot = new TranscriptResult();
            foreach (var line in TranscriptLines)
                snapshot.Segments.Add(new TranscriptSegment
                {
                    Start   = TimeSpan.FromSeconds(line.StartSec),
                    End     = TimeSpan.FromSeconds(line.EndSec),
                    Speaker = line.Speaker,
                    Text    = (line.Text ?? "").Trim()
                });

            // The clipboard can be held by another process; a failure only sets Status.
            try { System.Windows.Clipboard.SetText(TranscriptWriter.BuildPlainText(snapshot)); Status = string.Format("Transcript copied to clipboard ({0} lines).", TranscriptLines.Count); }
            catch (Exception ex) { Status = "Could not copy to clipboard: " + ex.Message; }
        }

        // ----- edit stage -----

        private void BeginEdit()
        {
            // The find bar is closed first, since RecomputeFindMatches finds nothing in edit mode;
            // only texts are kept, because timings and speakers cannot be edited.
            CloseFind();
            _editSnapshot = TranscriptLines.Select(l => l.Text).ToArray();
            IsEditMode = true;
            Status = "Editing transcript - correct the text, then Save (timings and speakers are kept).";
        }

        private void SaveEdit()
        {
            // A call without an .srt has nothing to save back to, so the edit is cancelled
            // instead.
            if (Selected?.SrtPath == null) { CancelEdit(); return; }
            try
            {
                // Rebuild a TranscriptResult for the SRT/TXT writers.
                var snapshot = new TranscriptResult();
                foreach (var line in TranscriptLines)
                    snapshot.Segments.Add(new TranscriptSegment
                    {
                        Start = TimeSpan.FromSeconds(line.StartSec),
                        End = TimeSpan.FromSeconds(line.EndSec),
                        Speaker = line.Speaker,
                        Text = (line.Text ?? "").Trim()
                    });

                // Both transcript files are rewritten from the edited lines; on failure the view
                // stays in edit mode so the text is not lost.
                var files = new TranscriptWriter().WriteAll(Selected.Path, snapshot);
                IsEditMode = false;
                _editSnapshot = null;
                Status = "Transcript saved: " + Path.GetFileName(files.Srt) + " + " + Path.GetFileName(files.Txt);
            }
            catch (Exception ex) { Status = "Could not save transcript: " + ex.Message; }
        }

        /// <summary>
        /// Restores texts by index; extra lines on either side are left as they are.
        /// </summary>
        private void CancelEdit()
        {
            if (_editSnapshot != null)
                for (int i = 0; i < TranscriptLines.Count && i < _editSnapshot.Length; i++)
                    TranscriptLines[i].Text = _editSnapshot[i];
            _editSnapshot = null;
            IsEditMode = false;
            Status = "Edit cancelled.";
        }

        /// <summary>Closes the find bar and clears its highlights.</summary>
        private void CloseFind()
        {
            // Setting FindQuery to empty after closing makes the recompute clear every highlight.
            IsFindOpen = false;
            FindQuery = "";   // the setter clears highlights and recalculates the counter
        }

        /// <summary>Raised when the current find match moves to a line.</summary>
        public event Action<TranscriptLineViewModel> FindCurrentLineChanged;

        /// <summary>The find bar is open.</summary>
        public bool IsFindOpen
        {
            get { return _isFindOpen; }
            private set => Set(ref _isFindOpen, value, nameof(IsFindOpen));
        }

        public string FindQuery
        {
            get { return _findQuery; }
            // Null becomes empty, and hits are recomputed only when the text changed.
            set { if (Set(ref _findQuery, value ?? "", nameof(FindQuery))) RecomputeFindMatches(); }
        }

        /// <summary>Find counter: "2 of 5", "No matches", or empty when the query is blank.</summary>
        public string FindCounterText =>
            string.IsNullOrWhiteSpace(_findQuery)
                ? ""
                : (_findHits.Count == 0 ? "No matches" : (_findCurrent + 1) + " of " + _findHits.Count);

        /// <summary>
        /// Opening the bar by command counts as user-opened, so a later cleared search will not
        /// close it.
        /// </summary>
        private void OpenFind()
        {
            if (IsFindOpen)
            {
                return;
            }

            FocusFindOnOpen = true;
            _findSeededFromSearch = false;
            IsFindOpen = true;
            RecomputeFindMatches();
        }

        /// <summary>
        /// Clears every line's highlight, then, with the bar open, edit mode off and a non-blank
        /// query, collects one hit per matched range and makes the first one current.
        /// </summary>
        private void RecomputeFindMatches()
        {
            foreach (var line in TranscriptLines)
                if (line.FindHighlight != null) line.FindHighlight = null;

            _findHits.Clear();
            _findCurrent = -1;

            if (IsFindOpen && !IsEditMode && !string.IsNullOrWhiteSpace(_findQuery))
            {
                foreach (var line in TranscriptLines)
                {
                    var ranges = TranscriptSearchService.FindRanges(line.Text, _findQuery);
                    if (ranges.Count == 0) continue;

                    for (int k = 0; k < ranges.Count; k++)
                        _findHits.Add((line, k));
                    line.FindHighlight = new LineFindHighlight(ranges, -1);
                }
                // The first hit becomes current, which also raises FindCurrentLineChanged for its
                // line.
                if (_findHits.Count > 0) SetFindCurrent(0);
            }

            Raise(nameof(FindCounterText));
            // Next and previous are enabled by the hit count, so WPF is asked to re-query them.
            CommandManager.InvalidateRequerySuggested();
        }

        private void MoveFindCurrent(int delta)
        {
            SetFindCurrent(_findCurrent + delta);
        }

        /// <summary>
        /// Wraps in both directions: with 5 hits, -1 gives ((-1 % 5) + 5) % 5 = 4, and 5 gives 0.
        /// The previous current line loses its marker first, then a new highlight with the current
        /// range index replaces the new line's highlight.
        /// </summary>
        private void SetFindCurrent(int index)
        {
            if (_findHits.Count == 0) return;

            // The previous line's highlight is rebuilt with index -1, so only one range shows as
            // current.
            if (_findCurrent >= 0 && _findCurrent < _findHits.Count)
            {
                var prev = _findHits[_findCurrent].Line;
                if (prev.FindHighlight != null && prev.FindHighlight.CurrentIndex >= 0)
                    prev.FindHighlight = new LineFindHighlight(prev.FindHighlight.Ranges, -1);
            }

            _findCurrent = ((index % _findHits.Count) + _findHits.Count) % _findHits.Count;
            var (line, rangeIndex) = _findHits[_findCurrent];
            line.FindHighlight = new LineFindHighlight(line.FindHighlight.Ranges, rangeIndex);

            Raise(nameof(FindCounterText));
            FindCurrentLineChanged?.Invoke(line);
        }

        private void Skip(object parameter)
        {
            if (Selected == null) return;
            // The parameter is a seconds string parsed with the invariant culture, so "-10" jumps
            // back ten seconds; a non-string parameter does nothing.
            if (!double.TryParse(parameter as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double sec)) return;
            SeekTo(_player.PositionSec + sec);
        }

        /// <summary>
        /// Clamped to 0..DurationSec. While the duration is unknown (0), only the lower bound
        /// applies.
        /// </summary>
        public void SeekTo(double seconds)
        {
            if (Selected == null) return;
            seconds = Math.Max(0, Math.Min(seconds, DurationSec > 0 ? DurationSec : double.MaxValue));
            _player.Seek(seconds);
            SetPositionFromPlayer(seconds);
            HighlightAt(seconds);
        }

        /// <summary>
        /// Within 50 ms of the end while playing, Stop rewinds to 0 instead of leaving the position
        /// at the end.
        /// </summary>
        private void OnPositionChanged(double seconds)
        {
            if (IsPlaying && _durationSec > 0 && seconds >= _durationSec - 0.05)
            { Stop(); return; }
            SetPositionFromPlayer(seconds);
            HighlightAt(seconds);
        }

        /// <summary>Sets PositionSec from the player without seeking the player back.</summary>
        private void SetPositionFromPlayer(double seconds)
        {
            _suppressSeek = true;
            try { PositionSec = seconds; }
            finally { _suppressSeek = false; }
        }

        /// <summary>
        /// Relies on the lines being ordered by start time and stops at the first later line: with
        /// lines at 0, 4.2 and 9.0 s, position 5 selects the 4.2 s line. Before the first line,
        /// nothing is active.
        /// </summary>
        private void HighlightAt(double seconds)
        {
            TranscriptLineViewModel current = null;
            foreach (var line in TranscriptLines)
            {
                if (line.StartSec <= seconds) current = line; else break;
            }
            // The event fires only when the active line actually changes.
            if (ReferenceEquals(current, _activeLine)) return;
            if (_activeLine != null) _activeLine.IsActive = false;
            _activeLine = current;
            if (current != null)
            {
                current.IsActive = true;
                ActiveLineChanged?.Invoke(current);
            }
        }

        /// <summary>
        /// Every property derived from the transcript lines is raised together after they change.
        /// </summary>
        private void RaiseTranscriptState()
        {
            Raise(nameof(HasTranscript));
            Raise(nameof(SelectedHasEmptyTranscript));
            Raise(nameof(IsTranscriptVisible));
            Raise(nameof(TranscribeButtonText));
            RaiseLimitNotice();
        }

        /// <summary>
        /// Negative times show as 0:00; 75 s gives "1:15" and 3725 s gives "1:02:05".
        /// </summary>
        internal static string Fmt(double seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
        }

        /// <summary>
        /// Stops timers and cancels pending scans and waveform loads, then disposes the watcher,
        /// the cached transcription service and the player.
        /// </summary>
        public void Dispose()
        {
            _watcherGuardian?.Stop();
            _watcher?.Dispose();
            _rescanDebounce?.Stop();
            _searchDebounce?.Stop();
            _searchCts?.Cancel();
            _waveformCts?.Cancel();
            (_transcriptionService as IDisposable)?.Dispose();
            _player.Dispose();
        }

        /// <summary>
        /// One entry of the apps filter: an app name with its icon, brush, how many recordings it
        /// has, and whether it is ticked.
        /// </summary>
        public sealed class MessengerOption : ViewModelBase
        {
            private bool _isChecked;
            private int _count;

            public string Name { get; set; }
            public PackIconMaterialKind Icon { get; set; }
            public Brush Brush { get; set; }

            public bool IsChecked
            {
                get { return _isChecked; }
                set => Set(ref _isChecked, value, nameof(IsChecked));
            }

            public int Count
            {
                get { return _count; }
                set => Set(ref _count, value, nameof(Count));
            }
        }

        /// <summary>
        /// How the list groups its rows: by day for date sorts, by app for the Messenger sort,
        /// otherwise not at all.
        /// </summary>
        public enum ListGroupMode
        {
            None = 0,
            Day = 1,
            Messenger = 2,
        }
    }
}
