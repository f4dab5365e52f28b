using System;
using EvtaTec.Transcription.Srt;

namespace EvtaTec.RecorderPlayer.ViewModels
{
    /// <summary>One transcript line: its times and speaker as read from the .srt, and its editable text.</summary>
    public sealed class TranscriptLineViewModel : ViewModelBase
    {
        private string _text;
        private bool _isActive;
        private LineFindHighlight _findHighlight;

        public TranscriptLineViewModel(SrtCue cue, string myName)
        {
            StartSec = cue.Start.TotalSeconds;
            EndSec = cue.End.TotalSeconds;
            Speaker = cue.Speaker;
            _text = cue.Text;
            IsMine = cue.Speaker != null && string.Equals(cue.Speaker, myName, StringComparison.Ordinal);
        }

        public double StartSec { get; }
        public double EndSec { get; }

        /// <summary>The speaker as the .srt has it; written back unchanged on save.</summary>
        public string Speaker { get; }

        /// <summary>The line was spoken on the user's own side of the call.</summary>
        public bool IsMine { get; }

        public string Text
        {
            get { return _text; }
            set => Set(ref _text, value, nameof(Text));
        }

        /// <summary>The line playback is in.</summary>
        public bool IsActive
        {
            get { return _isActive; }
            set => Set(ref _isActive, value, nameof(IsActive));
        }

        public LineFindHighlight FindHighlight
        {
            get { return _findHighlight; }
            set => Set(ref _findHighlight, value, nameof(FindHighlight));
        }
    }
}
