using System.Collections.Generic;
using EvtaTec.Transcription.Srt;

namespace EvtaTec.RecorderPlayer.ViewModels
{
    /// <summary>
    /// The find matches in one line of text and which of them is the current one (-1 for none).
    /// Immutable: a change is a new instance, so a binding sees it.
    /// </summary>
    public sealed class LineFindHighlight
    {
        public LineFindHighlight(IReadOnlyList<TextMatchRange> ranges, int currentIndex)
        {
            Ranges = ranges;
            CurrentIndex = currentIndex;
        }

        public IReadOnlyList<TextMatchRange> Ranges { get; }
        public int CurrentIndex { get; }
    }
}
