using System;
using System.IO;
using EvtaTec.Transcription.Audio;
using EvtaTec.Transcription.Models;
using EvtaTec.Transcription.Srt;
using Xunit;

namespace EvtaTec.Transcription.Tests
{
    public class AudioAndSrtRuleTests
    {
        [Theory]
        [InlineData(48000)]
        [InlineData(44100)]
        [InlineData(8000)]
        public void ResamplingToSixteenKilohertzKeepsLengthAndPitch(int sourceRate)
        {
            string wav = Path.Combine(TestAudio.NewFolder(), "tone.wav");
            TestAudio.WriteWav(wav, sourceRate, 2, 440);

            var audio = new AudioChannelSplitter().Split(wav);

            // A file written with one frequency has one channel, so it must not be reported as
            // stereo.
            Assert.False(audio.IsStereo);
            // Two seconds at 16 kHz is 32000 samples; the ±10 allows for samples gained or lost at
            // the resampler's edges.
            Assert.InRange(audio.Channels[0].Length, 31990, 32010);
            // A 440 Hz tone crosses zero about 880 times a second, so a shifted count means the
            // pitch moved during resampling.
            Assert.InRange(TestAudio.ZeroCrossingsPerSecond(audio.Channels[0], 16000), 870, 890);
        }

        [Fact]
        public void StereoSplitsIntoOneTrackPerChannel()
        {
            string wav = Path.Combine(TestAudio.NewFolder(), "call.wav");
            // The left channel holds 300 Hz and the right is written as exact zeros.
            TestAudio.WriteWav(wav, 48000, 1, 300, 0);

            var audio = new AudioChannelSplitter().Split(wav);

            Assert.True(audio.IsStereo);
            Assert.Equal(2, audio.Channels.Length);
            // 300 Hz gives about 600 crossings a second on the left track.
            Assert.InRange(TestAudio.ZeroCrossingsPerSecond(audio.Channels[0], 16000), 590, 610);
            // The silent channel must stay exactly zero after resampling; no noise may come from
            // the other channel.
            Assert.All(audio.Channels[1], s => Assert.Equal(0f, s));
        }

        [Fact]
        public void TheCapCutsEachChannelAndOnlyAudioPastItCountsAsCut()
        {
            string folder = TestAudio.NewFolder();
            string longer = Path.Combine(folder, "long.wav");
            string exact = Path.Combine(folder, "exact.wav");
            // The longer file runs one second past the 2-second cap, and the other stops exactly
            // at it.
            TestAudio.WriteWav(longer, 16000, 3, 300, 200);
            TestAudio.WriteWav(exact, 16000, 2, 300, 200);
            var splitter = new AudioChannelSplitter();

            var cut = splitter.Split(longer, 2);
            var whole = splitter.Split(exact, 2);

            Assert.True(cut.WasCapped);
            Assert.All(cut.Channels, c => Assert.Equal(32000, c.Length));
            // Audio that ends exactly at the cap is not counted as cut.
            Assert.False(whole.WasCapped);
            Assert.Equal(32000, whole.Channels[1].Length);
            // 48000 samples at 16 kHz are 3 seconds, so a 1-second limit keeps 16000.
            Assert.Equal(16000, WhisperTranscriptionService.TrimToMaxSeconds(new float[48000], 1).Length);
        }

        [Fact]
        public void SrtKeepsTimesAndSpeakerLabelsThroughWriteAndParse()
        {
            string audio = Path.Combine(TestAudio.NewFolder(), "call.mp3");
            var result = new TranscriptResult();
            result.Segments.Add(new TranscriptSegment { Start = TimeSpan.FromMilliseconds(1500), End = TimeSpan.FromSeconds(3), Speaker = "Me", Text = "Hello" });
            // This is 1 h 2 min 3.456 s, which SRT writes with a comma before the milliseconds.
            result.Segments.Add(new TranscriptSegment { Start = new TimeSpan(0, 1, 2, 3, 456), End = new TimeSpan(0, 1, 2, 5, 0), Speaker = "Ann Lee", Text = "Meet at 10:30" });
            // This segment has no speaker, and its text holds a colon that the parser must not
            // read as a label.
            result.Segments.Add(new TranscriptSegment { Start = TimeSpan.FromSeconds(4), End = TimeSpan.FromSeconds(5), Text = "10:30 then" });

            var files = new TranscriptWriter().WriteAll(audio, result);
            var cues = SrtParser.Parse(files.Srt);

            Assert.Equal(Path.ChangeExtension(audio, ".srt"), files.Srt);
            Assert.Contains("01:02:03,456 --> 01:02:05,000", File.ReadAllText(files.Srt));
            // The TXT line for the second segment shows the time to the second only, then speaker
            // and text.
            Assert.Equal("[01:02:03] Ann Lee: Meet at 10:30", File.ReadAllLines(files.Txt)[1]);
            Assert.Equal(3, cues.Count);
            Assert.Equal(("Me", "Hello", 1.5), (cues[0].Speaker, cues[0].Text, cues[0].Start.TotalSeconds));
            Assert.Equal(("Ann Lee", "Meet at 10:30"), (cues[1].Speaker, cues[1].Text));
            // A clock time is not a speaker, and neither is a prefix of more than three words.
            Assert.Equal((null, "10:30 then"), (cues[2].Speaker, cues[2].Text));
        }

        [Fact]
        public void ParserSkipsStrayLinesAndJoinsMultiLineCues()
        {
            string srt = Path.Combine(TestAudio.NewFolder(), "x.srt");
            // The text before cue 1 is skipped, a period before the milliseconds is accepted, the
            // two text lines become one, and the trailing "2" without timing yields no cue.
            File.WriteAllText(srt, "stray\n\n1\n00:00:01.000 --> 00:00:02,000\nAnna Maria Lopez Garcia: hi\nthere\n\n2\n");

            var cues = SrtParser.Parse(srt);

            var cue = Assert.Single(cues);
            Assert.Null(cue.Speaker);
            Assert.Equal("Anna Maria Lopez Garcia: hi there", cue.Text);
        }
    }
}
