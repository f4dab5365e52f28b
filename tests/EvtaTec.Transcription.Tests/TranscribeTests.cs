using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvtaTec.Transcription.Srt;
using Xunit;

namespace EvtaTec.Transcription.Tests
{
    public class TranscribeTests
    {
        [Fact]
        public async Task StereoCallBecomesSrtAndTxtWithOneSpeakerPerChannel()
        {
            string folder = TestAudio.NewFolder();
            string audio = Path.Combine(folder, "Ann | Skype recording.wav");
            // A 20-second stereo call with 220 Hz on the left and 330 Hz on the right.
            TestAudio.WriteWav(audio, 48000, 20, 220, 330);

            var options = new TranscriptionOptions { ModelPath = TinyWhisperModel.Path, CallLanguages = new[] { "en" } };
            using var service = new WhisperTranscriptionService(options);
            // The 10-second cap is below the 20-second length, so the result must report that it
            // was limited.
            var result = await service.TranscribeAsync(audio, "Me", "Ann", maxAudioSeconds: 10);
            var files = new TranscriptWriter().WriteAll(audio, result);

            Assert.True(result.WasLimited);
            Assert.True(result.IsStereo);
            Assert.True(File.Exists(files.Txt));
            var cues = SrtParser.Parse(files.Srt);
            Assert.NotEmpty(cues);
            Assert.All(cues, c => Assert.Contains(c.Speaker, new[] { "Me", "Ann" }));
            // Both labels appear, which shows each channel was transcribed as its own speaker.
            Assert.Equal(2, cues.Select(c => c.Speaker).Distinct().Count());
            // No cue may start beyond the cap.
            Assert.All(cues, c => Assert.True(c.Start.TotalSeconds < 10));
        }
    }
}
