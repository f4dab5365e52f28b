using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvtaTec.Transcription.Models;
using EvtaTec.Transcription.Srt;
using Xunit;

namespace EvtaTec.Transcription.Tests
{
    public class TranscriptionGlueTests
    {
        [Fact]
        public void SettingsAreSavedAndLoadedBackAndTheServiceKeyFollowsTheModel()
        {
            string path = Path.Combine(TestAudio.NewFolder(), "TranscriptionSettings.json");
            // A settings file that does not exist loads with the defaults.
            var settings = TranscriptionSettings.Load(path);
            Assert.Equal("base", settings.Model);
            Assert.Equal("Me", settings.EffectiveMyName);
            // The key is kept so the test can show it changes when the model changes.
            string before = settings.ServiceKey;

            settings.Model = "small";
            // Null languages must come back as an empty list.
            settings.CallLanguages = null;
            settings.SnapToSpeech = true;
            settings.ThreadCount = 3;
            // The name is trimmed when it is used, so " Bob " reads as "Bob".
            settings.MyName = " Bob ";
            settings.Save(path);
            var loaded = TranscriptionSettings.Load(path);
            var options = loaded.ToOptions();

            Assert.NotEqual(before, loaded.ServiceKey);
            Assert.Empty(loaded.CallLanguages);
            Assert.Equal("Bob", loaded.EffectiveMyName);
            Assert.Equal((GgmlModelType.Small, true, 3), (options.ModelType, options.SnapSegmentsToSpeech, options.ThreadCount));
            // The model directory is not taken from the settings; it stays at the options default.
            Assert.Equal(new TranscriptionOptions().ModelDirectory, options.ModelDirectory);

            // A file that is not valid JSON falls back to the defaults instead of throwing.
            File.WriteAllText(path, "{ not json");
            Assert.Equal("base", TranscriptionSettings.Load(path).Model);
        }

        private static async Task<(TranscriptionRun, TranscriptResult)> Transcribe(string audio)
        {
            // The collection initializer adds "en" to the list the settings already hold.
            var options = new TranscriptionSettings { CallLanguages = { "en" } }.ToOptions();
            options.ModelPath = TinyWhisperModel.Path;
            using var service = TranscriptionServiceFactory.Create(options, null, null);
            Assert.IsType<WhisperTranscriptionService>(service);
            // The contact label is "Ann" and the user's own label is "Me".
            var run = new TranscriptionRun(audio, "Ann", "Me");
            var result = await service.TranscribeAsync(run.AudioPath, "Me", run.StartContactLabel, null, run.Token, 5);
            return (run, result);
        }

        [Fact]
        public async Task ARunThroughFactoryServiceAndCommitWritesTheTranscriptUnderTheRenamedContact()
        {
            string folder = TestAudio.NewFolder();
            string audio = Path.Combine(folder, "Ann | Skype recording.wav");
            TestAudio.WriteWav(audio, 16000, 6, 220, 330);
            var (run, result) = await Transcribe(audio);

            // Renamed while the engine ran.
            string renamed = Path.Combine(folder, "Bob | Skype recording.wav");
            File.Move(audio, renamed);
            run.Retarget(renamed, "Bob");
            // Path matching ignores case.
            Assert.True(run.IsFor(renamed.ToUpperInvariant()));

            Assert.Equal(TranscriptCommitOutcome.Written, TranscriptCommit.Commit(run, result, null));
            var speakers = SrtParser.Parse(Path.ChangeExtension(renamed, ".srt")).Select(c => c.Speaker).Distinct().OrderBy(s => s);
            Assert.Equal(new[] { "Bob", "Me" }, speakers);
            // Every transcript file belongs beside the renamed recording, not the old one.
            Assert.All(TranscriptFiles.PathsFor(renamed), p => Assert.True(File.Exists(p)));
        }

        [Fact]
        public async Task ACancelledRunOrAMissingRecordingWritesNothing()
        {
            string folder = TestAudio.NewFolder();
            string audio = Path.Combine(folder, "call.wav");
            TestAudio.WriteWav(audio, 16000, 2, 220, 330);
            var (run, result) = await Transcribe(audio);

            // Cancelling after the result is ready still stops the commit.
            run.Cancel();
            Assert.Equal(TranscriptCommitOutcome.SkippedCancelled, TranscriptCommit.Commit(run, result, null));
            // A run whose recording does not exist.
            var gone = new TranscriptionRun(Path.Combine(folder, "deleted.wav"), "Ann", "Me");
            Assert.Equal(TranscriptCommitOutcome.SkippedAudioMissing, TranscriptCommit.Commit(gone, result, null));
            // Only the recording is left, so neither skipped commit wrote anything.
            Assert.Equal(new[] { "call.wav" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public void RelabellingRenamesOnlyTheContactsLines()
        {
            string audio = Path.Combine(TestAudio.NewFolder(), "call.mp3");
            var result = new TranscriptResult();
            result.Segments.Add(new TranscriptSegment { Start = TimeSpan.Zero, End = TimeSpan.FromSeconds(1), Speaker = "Me", Text = "Hi Ann" });
            result.Segments.Add(new TranscriptSegment { Start = TimeSpan.FromSeconds(2), End = TimeSpan.FromSeconds(3), Speaker = "Ann", Text = "Hello" });
            new TranscriptWriter().WriteAll(audio, result);

            // Only speaker labels change; "Hi Ann" in the text stays as it is.
            TranscriptRelabeler.Relabel(audio, "Ann", "Ann Smith", "Me");
            // A contact labelled like the user can't be told from the user's own lines.
            TranscriptRelabeler.Relabel(audio, "Me", "Carl", "Me");

            var cues = SrtParser.Parse(Path.ChangeExtension(audio, ".srt"));
            Assert.Equal(new[] { ("Me", "Hi Ann"), ("Ann Smith", "Hello") }, cues.Select(c => (c.Speaker, c.Text)));
            Assert.Contains("Ann Smith: Hello", File.ReadAllText(Path.ChangeExtension(audio, ".txt")));
        }

        [Fact]
        public async Task ASherpaModelReachesSherpaTranscriberWhichSaysTheEngineIsNotAvailable()
        {
            string folder = TestAudio.NewFolder();
            // Empty files with these names are enough for the factory to pick the sherpa engine.
            foreach (string name in new[] { "model.int8.onnx", "tokens.txt" })
                File.WriteAllText(Path.Combine(folder, name), "");
            var options = new TranscriptionSettings { Model = "sensevoice" }.ToOptions();
            options.ModelPath = folder;

            using var service = TranscriptionServiceFactory.Create(options, null, null);

            Assert.IsType<SherpaTranscriber>(service);
            var error = await Assert.ThrowsAnyAsync<Exception>(() => service.TranscribeAsync(Path.Combine(folder, "call.wav"), "Me", "Ann"));
            // The failure surfaces as an exception whose message mentions the speech engine.
            Assert.Contains("speech engine", error.Message);
        }
    }
}
