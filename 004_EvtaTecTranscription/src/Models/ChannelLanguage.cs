/*
 * Records which language one channel was decoded in and how it was chosen. Describe turns that
 * into readable text.
 */
namespace EvtaTec.Transcription.Models
{
    // What language one channel's speech was decoded in, and how that choice was made.
    public sealed class ChannelLanguage
    {
        public int Channel { get; set; }

        public string Speaker { get; set; }

        public string Language { get; set; }
        public LanguageChoice Choice { get; set; }

        public float Probability { get; set; }

        /// <summary>
        /// Builds the text from Choice. Only the two detection cases print Probability, to two
        /// decimals.
        /// </summary>
        public string Describe()
        {
            switch (Choice)
            {
                case LanguageChoice.SetByUser:
                    return Language + " (set by the user)";
                case LanguageChoice.DetectedAmongCallLanguages:
                    return string.Format("{0} (detected among the call languages, {1:0.00})", Language, Probability);
                case LanguageChoice.DetectedAmongAllLanguages:
                    return string.Format("{0} (detected among all languages, {1:0.00})", Language, Probability);
                case LanguageChoice.FromOtherChannel:
                    return Language + " (too little speech, taken from the other channel)";
                case LanguageChoice.FirstCallLanguage:
                    return Language + " (too little speech, the first call language)";
                // Any Choice value not listed above ends up here, and Language is ignored.
                default:
                    return "left to the model";
            }
        }
    }
}
