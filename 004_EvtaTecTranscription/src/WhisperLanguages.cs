/*
 * Holds the language choices for transcription as code-and-name pairs, with a separate code that
 * stands for automatic detection.
 */
using System.Collections.Generic;

namespace EvtaTec.Transcription
{
    /// <summary>The languages offered for transcription, by code and English name.</summary>
    public static class WhisperLanguages
    {
        /// <summary>
        /// This value is not one of the pairs in All, so a picker that offers automatic detection
        /// has to add it itself.
        /// </summary>
        public const string Auto = "auto";

        /// <summary>
        /// Pairs are ordered by English name rather than by code (zh, Chinese, sits between ca and
        /// cs), so a list shown in this order reads alphabetically. Because it is a list and not a
        /// dictionary, finding a name by its code takes a linear search over the pairs.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> All = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("ar", "Arabic"),
            new KeyValuePair<string, string>("bg", "Bulgarian"),
            new KeyValuePair<string, string>("ca", "Catalan"),
            new KeyValuePair<string, string>("zh", "Chinese"),
            new KeyValuePair<string, string>("cs", "Czech"),
            new KeyValuePair<string, string>("da", "Danish"),
            new KeyValuePair<string, string>("nl", "Dutch"),
            new KeyValuePair<string, string>("en", "English"),
            new KeyValuePair<string, string>("et", "Estonian"),
            new KeyValuePair<string, string>("fi", "Finnish"),
            new KeyValuePair<string, string>("fr", "French"),
            new KeyValuePair<string, string>("de", "German"),
            new KeyValuePair<string, string>("el", "Greek"),
            new KeyValuePair<string, string>("he", "Hebrew"),
            new KeyValuePair<string, string>("hi", "Hindi"),
            new KeyValuePair<string, string>("hu", "Hungarian"),
            new KeyValuePair<string, string>("id", "Indonesian"),
            new KeyValuePair<string, string>("it", "Italian"),
            new KeyValuePair<string, string>("ja", "Japanese"),
            new KeyValuePair<string, string>("ko", "Korean"),
            new KeyValuePair<string, string>("lv", "Latvian"),
            new KeyValuePair<string, string>("lt", "Lithuanian"),
            new KeyValuePair<string, string>("no", "Norwegian"),
            new KeyValuePair<string, string>("fa", "Persian"),
            new KeyValuePair<string, string>("pl", "Polish"),
            new KeyValuePair<string, string>("pt", "Portuguese"),
            new KeyValuePair<string, string>("ro", "Romanian"),
            new KeyValuePair<string, string>("ru", "Russian"),
            new KeyValuePair<string, string>("sr", "Serbian"),
            new KeyValuePair<string, string>("sk", "Slovak"),
            new KeyValuePair<string, string>("sl", "Slovenian"),
            new KeyValuePair<string, string>("es", "Spanish"),
            new KeyValuePair<string, string>("sv", "Swedish"),
            new KeyValuePair<string, string>("th", "Thai"),
            new KeyValuePair<string, string>("tr", "Turkish"),
            new KeyValuePair<string, string>("uk", "Ukrainian"),
            new KeyValuePair<string, string>("vi", "Vietnamese"),
        };
    }
}
