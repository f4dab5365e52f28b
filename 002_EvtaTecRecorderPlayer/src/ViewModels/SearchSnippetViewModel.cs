namespace EvtaTec.RecorderPlayer.ViewModels
{
    /// <summary>
    /// The line a search found in a call's transcript or comment, shown under the call in the list.
    /// Highlight holds the matches within Excerpt.
    /// </summary>
    public sealed class SearchSnippetViewModel
    {
        public SearchSnippetViewModel(RecordingItemViewModel owner, SearchSnippetKind kind, string query,
            string excerpt, LineFindHighlight highlight, double startSec)
        {
            Owner = owner;
            Kind = kind;
            Query = query;
            Excerpt = excerpt;
            Highlight = highlight;
            StartSec = startSec;
        }

        public RecordingItemViewModel Owner { get; }
        public SearchSnippetKind Kind { get; }
        public string Query { get; }
        public string Excerpt { get; }
        public LineFindHighlight Highlight { get; }

        /// <summary>Where the cue starts in the call; -1 for a comment.</summary>
        public double StartSec { get; }
    }
}
