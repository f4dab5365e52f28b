/*
 * Holds the outcome of a transcription: the segments, each channel's language, an overall
 * language, and stereo and limit flags.
 */
using System;
using System.Collections.Generic;

namespace EvtaTec.Transcription.Models
{
    public sealed class TranscriptResult
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them directly.
        /// </summary>
        public IList<TranscriptSegment> Segments { get; set; } = new List<TranscriptSegment>();

        // One entry per transcribed channel.
        public IList<ChannelLanguage> ChannelLanguages { get; set; } = new List<ChannelLanguage>();
        public string Language { get; set; }
        public bool IsStereo { get; set; }
        public bool WasLimited { get; set; }
    }

    public sealed class TranscriptSegment
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public string Speaker { get; set; }
        public string Text { get; set; }
    }
}
