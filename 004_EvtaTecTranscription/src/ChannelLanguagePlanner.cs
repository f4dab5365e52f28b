using System;
using System.Collections.Generic;
using System.Linq;
using EvtaTec.Transcription.Audio;
using EvtaTec.Transcription.Models;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Decides what language each channel of a file is in.
    ///
    /// With a single call language that language is used. Otherwise the language is detected from a
    /// speech sample of the channel. A channel without a result takes the language detected on another
    /// channel, else the first call language, else the choice is left to the model. How each channel got
    /// its language is recorded alongside it.
    /// </summary>
    internal sealed class ChannelLanguagePlanner
    {
        /// <summary>
        /// Returns a null or empty language when it cannot decide. The channel then goes through
        /// the fallback pass in Plan.
        /// </summary>
        public delegate (string language, float probability) Detector(float[] sample, string[] candidates);

        private readonly Detector _detect;

        public ChannelLanguagePlanner(Detector detect)
        {
            _detect = detect ?? throw new ArgumentNullException(nameof(detect));
        }

        /// <summary>Whisper's language ids for the call languages: Cantonese maps to Chinese, "auto" is dropped.</summary>
        public static string[] ForWhisper(IEnumerable<string> callLanguages)
        {
            // A null list gives no candidates, so every channel is detected among all languages.
            if (callLanguages == null) return Array.Empty<string>();
            return callLanguages
                   .Where(l => !string.IsNullOrWhiteSpace(l))
                   .Select(l => l.Trim().ToLowerInvariant())
                   .Select(l => l == "yue" ? "zh" : l)
                   .Where(l => l != "auto")
                   .Distinct()
                   .ToArray();
        }

        /// <summary>
        /// Speakers may be null or shorter than channels. A missing entry gives a null Speaker.
        /// </summary>
        public ChannelLanguage[] Plan(float[][] channels, string[] speakers, IEnumerable<string> callLanguages)
        {
            var candidates = ForWhisper(callLanguages);
            var result = new ChannelLanguage[channels.Length];

            for (var i = 0; i < channels.Length; i++)
            {
                result[i] = new ChannelLanguage { Channel = i, Speaker = speakers != null && i < speakers.Length ? speakers[i] : null };
                // With exactly one candidate no detection runs at all, even on silent channels.
                if (candidates.Length == 1)
                {
                    result[i].Language    = candidates[0];
                    result[i].Choice      = LanguageChoice.SetByUser;
                    result[i].Probability = 1f;
                    continue;
                }

                var sample = SpeechSampleBuilder.Build(channels[i]);
                // A null sample means there was no usable speech, so the channel is left for the
                // fallback pass.
                if (sample == null) continue;
                var (lang, p) = _detect(sample, candidates);
                if (string.IsNullOrEmpty(lang)) continue;

                result[i].Language    = lang;
                result[i].Probability = p;
                // Zero candidates means the detector was free to pick any language.
                result[i].Choice = candidates.Length > 1
                                       ? LanguageChoice
                                             .DetectedAmongCallLanguages
                                       : LanguageChoice.DetectedAmongAllLanguages;
            }

            // A channel without a detected language takes what is known from the rest of the file.
            for (var i = 0; i < channels.Length; i++)
            {
                if (result[i].Language != null) continue;
                // The donor is the first detected channel in channel order. Channels filled in
                // this loop are never donors, because their Choice is FromOtherChannel.
                var donor = result.FirstOrDefault(r => r.Choice == LanguageChoice.DetectedAmongCallLanguages ||
                                                       r.Choice == LanguageChoice.DetectedAmongAllLanguages);
                if (donor != null)
                {
                    result[i].Language = donor.Language;
                    result[i].Choice   = LanguageChoice.FromOtherChannel;
                }
                else if (candidates.Length != 0)
                {
                    result[i].Language = candidates[0];
                    result[i].Choice   = LanguageChoice.FirstCallLanguage;
                }
                else
                {
                    result[i].Choice = LanguageChoice.LeftToModel;
                }
            }

            return result;
        }
    }
}
