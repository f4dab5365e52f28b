using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvtaTec.Transcription.Models;
using EvtaTec.Transcription.Srt;
using Xunit;

namespace EvtaTec.Transcription.Tests
{
    public class SearchAndAdviceTests
    {
        /// <summary>
        /// Cues are 5 s apart and 4 s long, and the speakers alternate, starting with "Me".
        /// </summary>
        private static string WriteTranscript(string folder, string name, params string[] lines)
        {
            var result = new TranscriptResult();
            for (int i = 0; i < lines.Length; i++)
                result.Segments.Add(new TranscriptSegment
                {
                    Start = TimeSpan.FromSeconds(i * 5), End = TimeSpan.FromSeconds(i * 5 + 4),
                    Speaker = i % 2 == 0 ? "Me" : "Ann", Text = lines[i],
                });
            return new TranscriptWriter().WriteAll(Path.Combine(folder, name + ".mp3"), result).Srt;
        }

        [Fact]
        public void SearchFindsMatchesInSeveralTranscriptsAndEveryRangeInALine()
        {
            string folder = TestAudio.NewFolder();
            string first = WriteTranscript(folder, "call one", "Send the invoice today", "Which invoice?", "The March invoice, and the April INVOICE");
            string second = WriteTranscript(folder, "call two", "No invoices here", "Nothing to see");
            string third = WriteTranscript(folder, "call three", "Hello there");
            var search = new TranscriptSearchService();

            var inFirst = search.Search(first, "invoice");
            // Cue 1 matches through "Which invoice?", so each cue with a match is listed once, in
            // order.
            Assert.Equal(new[] { 0, 1, 2 }, inFirst.Select(m => m.CueIndex));
            Assert.Equal("Ann", inFirst[1].Cue.Speaker);
            // In "The March invoice, and the April INVOICE" the matches start at 10 and 33; case
            // is ignored and offsets count from the start of the cue text.
            Assert.Equal(new[] { (10, 7), (33, 7) }, inFirst[2].Ranges.Select(r => (r.Start, r.Length)));
            // "invoices" contains "invoice", so a substring match counts.
            Assert.Single(search.Search(second, "invoice"));
            Assert.Empty(search.Search(third, "invoice"));
            // A transcript that does not exist gives an empty list, not an exception.
            Assert.Empty(search.Search(Path.Combine(folder, "missing.srt"), "invoice"));
        }

        [Fact]
        public void SearchReadsATranscriptAgainOnceItIsRewritten()
        {
            string folder = TestAudio.NewFolder();
            string srt = WriteTranscript(folder, "call", "first words");
            var search = new TranscriptSearchService();
            Assert.Single(search.Search(srt, "first"));

            File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nMe: other words, longer now\n");
            // The write time is moved ahead so the rewrite counts as newer even if both writes
            // fall within one timestamp tick.
            File.SetLastWriteTimeUtc(srt, DateTime.UtcNow.AddMinutes(1));
            Assert.Empty(search.Search(srt, "first"));
            Assert.Single(search.Search(srt, "other"));
        }

        [Fact]
        public void FindRangesDoesNotOverlapAndIgnoresBlankQueries()
        {
            // After a match at 0, the search resumes at 2, so "aa" is not found again at 1.
            Assert.Equal(new[] { 0, 2 }, TranscriptSearchService.FindRanges("aaaa", "aa").Select(r => r.Start));
            // A query that is only whitespace gives no ranges.
            Assert.Empty(TranscriptSearchService.FindRanges("some text", "  "));
        }

        public static IEnumerable<object[]> Advice => new[]
        {
            // languages, 64-bit, RAM MB, logical processors, expected recommendation
            new object[] { new[] { "de", "fr" }, true, 16000, 4, "parakeet-v3" },
            new object[] { new[] { "zh", "en" }, true, 16000, 4, "sensevoice" },
            new object[] { new[] { "ja" }, true, 16000, 8, "large-v3-turbo" },
            new object[] { new[] { "ja" }, true, 16000, 4, "small" },
            new object[] { new[] { "de" }, false, 16000, 8, "small" },
            new object[] { new[] { "de" }, true, 2000, 8, "base" },
        };

        [Theory]
        [MemberData(nameof(Advice))]
        public void AdvisorRecommendsTheFirstModelThatCoversRunsAndFits(string[] languages, bool is64, long ram, int cpus, string expected)
        {
            var machine = new MachineInfo { Is64BitProcess = is64, TotalRamMegabytes = ram, LogicalProcessors = cpus };
            var choices = ModelAdvisor.Choices(languages, machine, GgmlModelType.Base);

            Assert.Equal(expected, choices[0].Model.Id);
            Assert.True(choices[0].IsRecommended);
            Assert.Single(choices, c => c.IsRecommended);
            // The current model appears exactly once, whether or not it fits.
            Assert.Single(choices, c => c.IsCurrent && c.Model.Type == GgmlModelType.Base);
            // Only models that cover the languages and can run are offered, besides the current one.
            Assert.All(choices.Where(c => !c.IsCurrent), c => Assert.True(c.CoversLanguages && c.IsAvailable));
        }
    }
}
