/*
 * Wraps one recording for a list row. Read-only details pass through from the RecordingItem, and
 * the play and delete commands hand the file path to WindowService. The comment area has three
 * display states built from two flags: both false shows nothing, CommentFieldVisibility alone
 * shows the saved text, and CommentBoxVisibility alone shows the edit box. ToggleComment opens the
 * box, and the two save commands close it, keeping the field only when Comment holds text.
 */
using System;
using System.Reactive;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using EvtaTec.RxUiWpf.Services;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public partial class RecordingViewModel : ReactiveObject
    {
        private readonly RecordingItem _recording;

        [Reactive]
        public partial bool Selected { get; set; }
        
        public string Title => _recording.Title;
        public string App => _recording.App;
        public string Path => _recording.Path;
        public DateTime DateTimeOfCall => _recording.DateTimeOfCall;
        public string DateStr => _recording.DateStr;
        /// <summary>
        /// Length as readable text, built by FormatLength.
        /// </summary>
        public string LengthStr => FormatLength(_recording.Length);
        
        [Reactive]
        public partial string Comment { get; set; }
        
        [Reactive]
        public partial bool CommentFieldVisibility { get; set; }
        
        [Reactive]
        public partial bool CommentBoxVisibility { get; set; }
        
        private ReactiveCommand<KeyEventArgs,Unit> _commentBoxKeyDown;
        public ReactiveCommand<KeyEventArgs, Unit> CommentBoxKeyDown => _commentBoxKeyDown;

        private readonly ReactiveCommand<Unit, Unit> _playRecording;
        public ReactiveCommand<Unit, Unit> PlayRecording => _playRecording;
        
        private readonly ReactiveCommand<Unit, Unit> _deleteRecording;
        public ReactiveCommand<Unit, Unit> DeleteRecording => _deleteRecording;
        
        private readonly ReactiveCommand<Unit, Unit> _toggleComment;
        public ReactiveCommand<Unit, Unit> ToggleComment => _toggleComment;
        
        private readonly ReactiveCommand<Unit, Unit> _saveComment;
        public ReactiveCommand<Unit, Unit> SaveComment => _saveComment;
        
        private readonly ReactiveCommand<Unit, Unit> _saveCommentOnLostFocus;
        public ReactiveCommand<Unit, Unit> SaveCommentOnLostFocus => _saveCommentOnLostFocus;

        public RecordingViewModel(RecordingItem recording)
        {
            // Path is read only when the command runs, which is after the constructor has assigned
            // _recording below.
            _playRecording = ReactiveCommand.Create(() =>
            {
                WindowService.OpenRecording.Handle(Path);
            });
            
            _recording = recording;
            // Comment is copied from the item once. The commands here change only the visibility
            // flags, not the item.
            Comment = _recording.Comment;

            _toggleComment = ReactiveCommand.Create(() =>
            {
                // The box opens only from the empty state. While a saved comment is shown, or the
                // box is already open, the command does nothing.
                if (CommentBoxVisibility == false && CommentFieldVisibility == false)
                {
                    CommentBoxVisibility = true;
                    CommentFieldVisibility = false;
                }
            });
            
            // Text in Comment switches to the field view. An empty or null Comment leaves both
            // flags false, whichever inner branch runs.
            _saveComment = ReactiveCommand.Create(() =>
            {
                if (string.IsNullOrEmpty(Comment) == false)
                {
                    CommentFieldVisibility = true;
                    CommentBoxVisibility = false;
                }
                else
                {
                    if (CommentFieldVisibility == true)
                    {
                        CommentFieldVisibility = false;
                        CommentBoxVisibility = false;
                    }
                    else
                    {
                        CommentBoxVisibility = false;
                    }
                }
            });
            // This has the same outcome as SaveComment, so leaving the box saves it just like an
            // explicit save.
            _saveCommentOnLostFocus = ReactiveCommand.Create(() =>
            {
                if (string.IsNullOrEmpty(Comment) == false)
                {
                    CommentFieldVisibility = true;
                    CommentBoxVisibility = false;
                }
                else
                {
                    if (CommentFieldVisibility == true)
                    {
                        CommentFieldVisibility = false;
                        CommentBoxVisibility = false;
                    }
                    else
                    {
                        CommentBoxVisibility = false;
                    }
                }
            });
            
            // The starting state follows the saved comment: no comment shows nothing, and a
            // comment shows the field.
            if(string.IsNullOrEmpty(_recording.Comment))
            {
                CommentBoxVisibility = false;
                CommentFieldVisibility = false;
            }
            else
            {
                CommentBoxVisibility = false;
                CommentFieldVisibility = true;
            }

            _deleteRecording = ReactiveCommand.Create(() =>
            {
                WindowService.DeleteRecording.Handle(Path);
            });
        }
        
        /// <summary>
        /// Builds hour, minute and second parts, each with the singular unit at 1 and a plural "s"
        /// otherwise. An empty part adds nothing to the result.
        /// </summary>
        private string FormatLength(TimeSpan ltime)
        {
            string tformat = "{0}{1}{2}";
            string hr = ltime.Duration().Hours == 0 ? string.Empty :
                            (string.Format("{0} hr", ltime.Hours) + (ltime.Hours == 1 ? string.Empty : "s"));
            string mn = ltime.Duration().Minutes == 0 ? string.Empty :
                            (string.Format("{0} min", ltime.Minutes) + (ltime.Minutes == 1 ? string.Empty : "s"));
            // Seconds are left out only when there are no hours and no seconds. For example,
            // 0:01:00 gives an empty hour part, "1 min" and an empty second part, so the result is
            // "1 min", while 0:00:45 gives "45 secs".
            string sc = ltime.Duration().Hours == 0 && ltime.Duration().Seconds <= 0 ? string.Empty :
                            string.Format("{0} sec", ltime.Seconds) + (ltime.Seconds == 1 ? string.Empty : "s");
            string fstr = string.Format(tformat, hr, mn, sc);
            if (fstr.EndsWith(", "))
                fstr = fstr.Substring(0, fstr.Length - 2);
            // A zero-length span leaves all three parts empty, so the result falls back to "0
            // seconds".
            if (string.IsNullOrEmpty(fstr))
                fstr = "0 seconds";
            return fstr;
        }
    }
}
