namespace EvtaTec.Transcription.Audio
{
    public sealed class SplitAudio
    {
        /// <summary>
        /// Every channel is at this rate, whatever the source rate.
        /// </summary>
        public const int SampleRate = 16000;
        public bool IsStereo { get; set; }
        /// <summary>
        /// One array for mono, or two for stereo.
        /// </summary>
        public float[][] Channels { get; set; }

        // True only when audio was actually cut off - not when a track merely reached the cap.
        public bool WasCapped { get; set; }
    }
}
