using System.Collections.Generic;
using System.IO;

namespace EvtaTec.Transcription
{
    /// <summary>The transcript files TranscriptWriter keeps beside a recording.</summary>
    public static class TranscriptFiles
    {
        public static IEnumerable<string> PathsFor(string audioPath)
        {
            yield return Path.ChangeExtension(audioPath, ".srt");
            yield return Path.ChangeExtension(audioPath, ".txt");
        }
    }
}
