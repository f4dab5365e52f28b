using System;
using System.Globalization;
using System.Windows.Media;
using MahApps.Metro.IconPacks;
using EvtaTec.RecorderPlayer.Models;
using EvtaTec.Transcription;

namespace EvtaTec.RecorderPlayer.ViewModels
{
    /// <summary>
    /// One call in the list. Its title can be renamed in place (the rename callback does the work
    /// and reports whether it happened) and its comment is saved to the recorder database.
    /// </summary>
    public sealed class RecordingItemViewModel : ViewModelBase
    {
        private readonly Action<string> _setStatus;
        private readonly Func<RecordingItemViewModel, string, bool> _rename;
        private bool _isTranscribing;
        private int _transcribeProgress;
        private bool _isPlayingThis;
        private SearchSnippetViewModel _searchSnippet;
        private LineFindHighlight _nameHighlight;
        private bool _isNameHit;
        private bool _isTranscriptHit;
        private bool _showTimeOnly;
        private string _dayGroup;
        private bool _isEditingTitle;
        private string _titleEdit;
        private string _commentEdit;

        public RecordingItemViewModel(RecordingInfo info, Action<string> setStatus, Func<RecordingItemViewModel, string, bool> rename)
        {
            Info = info;
            // A missing status callback becomes a no-op, so SaveComment can report without a null
            // check.
            _setStatus = setStatus ?? (_ => { });
            _rename = rename;
            _commentEdit = info.Comment;
            Messenger = MessengerCatalog.MessengerFromAppTag(info.App);

            // The editor always starts from the current title, so text left from an earlier
            // cancelled edit is dropped.
            EditTitleCommand = new RelayCommand(_ => { TitleEdit = Title; IsEditingTitle = true; });
            // Save and Cancel can run only while the editor is open.
            SaveTitleCommand = new RelayCommand(_ => SaveTitle(), _ => IsEditingTitle);
            CancelTitleCommand = new RelayCommand(_ => CloseTitleEditor(), _ => IsEditingTitle);
            SaveCommentCommand = new RelayCommand(_ => SaveComment());
        }

        public RecordingInfo Info { get; }
        public string Path => Info.Path;
        public string SrtPath => Info.SrtPath;
        public string Title => Info.Title;
        public string DisplayTitle => Info.Title;
        public string Comment => Info.Comment;
        public DateTime DateTimeOfCall => Info.DateTimeOfCall;
        public bool HasTranscript => Info.SrtPath != null;

        /// <summary>The messenger named by the recording's app tag.</summary>
        public string Messenger { get; }
        public PackIconMaterialKind Icon => MessengerCatalog.IconFor(Messenger);
        public Brush Brush => MessengerCatalog.BrushFor(Messenger);

        /// <summary>The other side's name as the title gives it.</summary>
        public string ContactLabel => ContactLabels.FromTitle(Title, Messenger);

        /// <summary>The day heading when the list is grouped by day.</summary>
        public string DayGroup
        {
            get { return _dayGroup; }
            private set => Set(ref _dayGroup, value, nameof(DayGroup));
        }

        /// <summary>Under a day heading only the time is shown.</summary>
        public bool ShowTimeOnly
        {
            get { return _showTimeOnly; }
            // DateLabel reads ShowTimeOnly, so it is raised too, but only when Set reports a real
            // change.
            set { if (Set(ref _showTimeOnly, value, nameof(ShowTimeOnly))) Raise(nameof(DateLabel)); }
        }

        public string DateLabel => DateTimeOfCall.ToString(ShowTimeOnly ? "t" : "g", CultureInfo.CurrentCulture);

        public string LengthLabel => MainViewModel.Fmt(Info.Length.TotalSeconds);

        public void SetDayGroup(DateTime today)
        {
            var day = DateTimeOfCall.Date;
            // Pass today as a date with no time part; otherwise it never equals a call's date, and
            // no call gets "Today" or "Yesterday". Older days in this year show weekday, day and
            // month; days in other years show day, month and year.
            DayGroup = day == today ? "Today"
                : day == today.AddDays(-1) ? "Yesterday"
                : day.ToString(day.Year == today.Year ? "dddd, d MMMM" : "d MMMM yyyy", CultureInfo.CurrentCulture);
        }

        public bool IsTranscribing
        {
            get { return _isTranscribing; }
            set => Set(ref _isTranscribing, value, nameof(IsTranscribing));
        }

        public int TranscribeProgress
        {
            get { return _transcribeProgress; }
            set => Set(ref _transcribeProgress, value, nameof(TranscribeProgress));
        }

        public bool IsPlayingThis
        {
            get { return _isPlayingThis; }
            set => Set(ref _isPlayingThis, value, nameof(IsPlayingThis));
        }

        public SearchSnippetViewModel SearchSnippet
        {
            get { return _searchSnippet; }
            set => Set(ref _searchSnippet, value, nameof(SearchSnippet));
        }

        public LineFindHighlight NameHighlight
        {
            get { return _nameHighlight; }
            set => Set(ref _nameHighlight, value, nameof(NameHighlight));
        }

        public bool IsNameHit
        {
            get { return _isNameHit; }
            set => Set(ref _isNameHit, value, nameof(IsNameHit));
        }

        public bool IsTranscriptHit
        {
            get { return _isTranscriptHit; }
            set => Set(ref _isTranscriptHit, value, nameof(IsTranscriptHit));
        }

        // ----- inline title rename -----
        public RelayCommand EditTitleCommand { get; }
        public RelayCommand SaveTitleCommand { get; }
        public RelayCommand CancelTitleCommand { get; }

        public bool IsEditingTitle
        {
            get { return _isEditingTitle; }
            private set => Set(ref _isEditingTitle, value, nameof(IsEditingTitle));
        }

        public string TitleEdit
        {
            get { return _titleEdit; }
            set => Set(ref _titleEdit, value, nameof(TitleEdit));
        }

        /// <summary>Closes the editor without renaming.</summary>
        public void CloseTitleEditor()
        {
            IsEditingTitle = false;
        }

        private void SaveTitle()
        {
            // The editor closes before the callback runs, so it stays closed whatever the rename
            // returns.
            IsEditingTitle = false;
            _rename?.Invoke(this, TitleEdit);
        }

        /// <summary>Info was changed by a rename: everything read from it is raised.</summary>
        public void RefreshTitle()
        {
            // Every property that reads a field a rename can change in Info is raised; Comment and
            // DateLabel are not.
            foreach (var name in new[] { nameof(Title), nameof(DisplayTitle), nameof(ContactLabel), nameof(Path), nameof(SrtPath), nameof(HasTranscript) })
                Raise(name);
        }

        // ----- comment -----
        public RelayCommand SaveCommentCommand { get; }

        public string CommentEdit
        {
            get { return _commentEdit; }
            set => Set(ref _commentEdit, value, nameof(CommentEdit));
        }

        /// <summary>Saves CommentEdit to the recorder database; on failure the saved comment stays.</summary>
        public void SaveComment()
        {
            var previous = Info.Comment;
            // Empty or whitespace-only text clears the comment (null); any other text is trimmed,
            // so "  hi " is saved as "hi".
            var comment = string.IsNullOrWhiteSpace(CommentEdit) ? null : CommentEdit.Trim();
            // An unchanged comment causes no database write and no status message.
            if (comment == previous) return;
            // Info is set first because the database save reads it; a failure puts the old value
            // back so Info matches the database.
            Info.Comment = comment;
            try
            {
                RecorderDatabase.SaveComment(Info);
                _setStatus("Comment saved.");
            }
            catch (Exception ex)
            {
                Info.Comment = previous;
                _setStatus("Could not save the comment: " + ex.Message);
            }
            // Raised on both paths. CommentEdit keeps the user's text after a failure.
            Raise(nameof(Comment));
        }
    }
}
