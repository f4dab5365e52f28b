/*
 * Two kinds a search snippet can have: Cue or Note.
 */
namespace EvtaTec.RecorderPlayer.ViewModels
{
    public enum SearchSnippetKind
    {
        Cue,
        Note
    }
}
