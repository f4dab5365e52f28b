using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvtaTec.RecorderPlayer;
using EvtaTec.RecorderPlayer.Models;
using EvtaTec.RecorderPlayer.Services;
using EvtaTec.RecorderPlayer.ViewModels;
using EvtaTec.Transcription;
using Microsoft.Data.Sqlite;
using NAudio.Wave;
using Xunit;

namespace DesktopCallRecorder.Tests
{
    /// <summary>
    /// These tests share RecorderPaths.DatabasePath and the model folder, so they run one at a time
    /// with the other shared-file tests.
    /// </summary>
    [Collection("Shared files")]
    public class PlayerTests
    {
        /// <summary>A fresh back2.db with the Recordings table the recorder keeps.</summary>
        private static void NewDatabase(params (string Path, string Title, string App, string Date, string Length, int IsDeleted)[] rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecorderPaths.DatabasePath));
            // Microsoft.Data.Sqlite pools connections, and a pooled one can keep the file open.
            // Clearing the pools lets Delete remove it.
            SqliteConnection.ClearAllPools();
            File.Delete(RecorderPaths.DatabasePath);
            using var connection = new SqliteConnection("Data Source=" + RecorderPaths.DatabasePath);
            connection.Open();
            using (var create = connection.CreateCommand())
            {
                create.CommandText = "CREATE TABLE Recordings (Id INTEGER PRIMARY KEY, Title TEXT, App TEXT, Path TEXT, "
                    + "DateTimeOfCall TEXT, Length TEXT, Comment TEXT, IsDeleted INTEGER NOT NULL)";
                create.ExecuteNonQuery();
            }
            foreach (var row in rows)
            {
                using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO Recordings (Path, Title, App, DateTimeOfCall, Length, IsDeleted) VALUES ($p, $t, $a, $d, $l, $x)";
                insert.Parameters.AddWithValue("$p", row.Path);
                insert.Parameters.AddWithValue("$t", row.Title);
                insert.Parameters.AddWithValue("$a", row.App);
                insert.Parameters.AddWithValue("$d", row.Date);
                // A null Length is written as SQL NULL through DBNull.Value.
                insert.Parameters.AddWithValue("$l", (object)row.Length ?? DBNull.Value);
                insert.Parameters.AddWithValue("$x", row.IsDeleted);
                insert.ExecuteNonQuery();
            }
        }

        [Fact]
        public void RecordingsAreListedFromTheDatabaseAndFromTheFolderTags()
        {
            string folder = TestEnvironment.NewFolder();
            string fromDb = TestEnvironment.CopyCall(folder, "2026_01_02 10-00-00 Ann.mp3");
            string fromTags = TestEnvironment.CopyCall(folder, "2026_01_03 09-00-00 Bob.mp3");
            using (var tagged = TagLib.File.Create(fromTags))
            {
                tagged.Tag.Title = "Bob | Zoom recording";
                tagged.Tag.Album = "loopback+mic|Zoom";
                tagged.Tag.DateTagged = new DateTime(2026, 1, 3, 9, 0, 0);
                tagged.Save();
            }
            // An empty .srt beside the mp3 is enough to count as a transcript.
            File.WriteAllText(Path.ChangeExtension(fromTags, ".srt"), "");
            // The second row names a file that does not exist. It must not be listed.
            NewDatabase((fromDb, "Ann | Skype recording", "mic|Skype", "2026-01-02 10:00:00", "00:04:20.6620000", 0),
                        (Path.Combine(folder, "gone.mp3"), "Gone", "mic|Skype", "2026-01-04 10:00:00", null, 0));

            var list = RecordingScanner.Scan(folder);

            // The newest call comes first. The file with no database row is listed from its own
            // tags.
            Assert.Equal(new[] { fromTags, fromDb }, list.Select(r => r.Path));
            Assert.Equal(("Bob | Zoom recording", new DateTime(2026, 1, 3, 9, 0, 0)), (list[0].Title, list[0].DateTimeOfCall));
            // The tagged file's length comes from its audio (about 3 s); the database row's comes
            // from its Length text.
            Assert.InRange(list[0].Length.TotalSeconds, 2.9, 3.2);
            Assert.NotNull(list[0].SrtPath);
            Assert.Equal(TimeSpan.Parse("00:04:20.662"), list[1].Length);
            var rows = list.Select(r => new RecordingItemViewModel(r, null, null)).ToList();
            // The messenger is the part of App after "|". The contact is the part of Title before
            // " | ".
            Assert.Equal(new[] { ("Zoom", "Bob", true), ("Skype", "Ann", false) }, rows.Select(r => (r.Messenger, r.ContactLabel, r.HasTranscript)));
        }

        [Fact]
        public void ACommentAndARenameAreSavedToTheDatabase()
        {
            string folder = TestEnvironment.NewFolder();
            string path = TestEnvironment.CopyCall(folder, "ann.mp3");
            NewDatabase((path, "Ann | Skype recording", "mic|Skype", "2026-01-02 10:00:00", "00:00:03", 0));
            var status = new List<string>();
            var row = new RecordingItemViewModel(RecordingScanner.Scan(folder).Single(), status.Add, null);

            // The comment is stored trimmed.
            row.CommentEdit = "  call back on Monday ";
            row.SaveComment();
            var info = row.Info;
            info.Title = "Anna | Skype recording";
            info.Path = Path.Combine(folder, "anna.mp3");
            // SaveRename finds the row by the old path, since the path itself changes.
            RecorderDatabase.SaveRename(info, path);

            Assert.Equal("Comment saved.", status.Single());
            var saved = RecorderDatabase.LoadRecordings().Single();
            Assert.Equal((info.Path, "Anna | Skype recording", "call back on Monday"), (saved.Path, saved.Title, saved.Comment));
        }

        [Fact]
        public void ACommentThatCannotBeSavedIsReportedAndNotKept()
        {
            SqliteConnection.ClearAllPools();
            // With no database file the save fails. The status reports it and the row keeps "old".
            File.Delete(RecorderPaths.DatabasePath);
            string status = null;
            var row = new RecordingItemViewModel(new RecordingInfo { Path = "x.mp3", Title = "x", Comment = "old" }, s => status = s, null);

            row.CommentEdit = "new";
            row.SaveComment();

            Assert.StartsWith("Could not save the comment: Recorder database not found", status);
            Assert.Equal("old", row.Comment);
        }

        [Fact]
        public void TheWaveformOfAnMp3HasBothChannelsNormalised()
        {
            string mp3 = TestEnvironment.CopyCall(TestEnvironment.NewFolder());

            var waveform = WaveformBuilder.Build(mp3, 100);

            Assert.Equal(100, waveform.Buckets);
            Assert.InRange(waveform.DurationSec, 2.9, 3.2);
            // Peaks are scaled so that the loudest of both channels is 1, checked to 3 decimals.
            Assert.Equal(1f, Math.Max(waveform.LeftPeaks.Max(), waveform.RightPeaks.Max()), 3);
            // Only the middle 90 of the 100 buckets must reach 0.5. The first and last five are
            // not checked.
            Assert.All(waveform.LeftPeaks.Skip(5).Take(90), p => Assert.InRange(p, 0.5f, 1f));
        }

        [Fact]
        public void ASettingsFileThatIsBrieflyLockedIsNotOverwrittenWithDefaults()
        {
            string path = Path.Combine(TestEnvironment.NewFolder(), "PlayerSettings.json");
            new PlayerSettings { MixToMono = false, PlaybackDeviceId = "{speakers}", PlaybackDeviceName = "Speakers" }.Save(path);
            // FileShare.None keeps Update from opening the file until the lock is let go.
            var held = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

            // The lock is let go while the change is applied, before the save.
            Assert.ThrowsAny<IOException>(() => PlayerSettings.Update(s => { held.Dispose(); s.MixToMono = true; }, path));
            held.Dispose();

            var saved = PlayerSettings.Load(path);
            Assert.Equal((false, "{speakers}", "Speakers"), (saved.MixToMono, saved.PlaybackDeviceId, saved.PlaybackDeviceName));
        }

        /// <summary>Renders the player's chain (PlaybackService.Open builds the same one) without a device.</summary>
        private static (float[] Samples, int Channels, int Rate) Render(double tempo, bool mono, double gain)
        {
            using var reader = new AudioFileReader(TestEnvironment.CopyCall(TestEnvironment.NewFolder()));
            var mix = new MonoMixSampleProvider(reader) { Enabled = mono };
            var speed = new SoundTouchSampleProvider(mix) { Tempo = tempo };
            ISampleProvider output = new GainSampleProvider(speed) { Gain = gain };
            var samples = new List<float>();
            // 8820 floats are 0.1 s of 44100 Hz stereo (44100 × 2 / 10).
            var buffer = new float[8820];
            int read;
            while ((read = output.Read(buffer, 0, buffer.Length)) > 0) samples.AddRange(buffer.Take(read));
            return (samples.ToArray(), output.WaveFormat.Channels, output.WaveFormat.SampleRate);
        }

        /// <summary>
        /// Samples are interleaved: even indices are left, odd are right.
        /// </summary>
        private static float[] Channel(float[] samples, int channel) =>
            samples.Where((s, i) => i % 2 == channel).ToArray();

        private static double Hz(float[] channel, int rate)
        {
            int crossings = 0;
            for (int i = 1; i < channel.Length; i++)
                if ((channel[i - 1] < 0) != (channel[i] < 0)) crossings++;
            // Each period crosses zero twice. For example, 880 crossings over 44100 samples at
            // 44100 Hz give 440 Hz.
            return crossings * (double)rate / channel.Length / 2;
        }

        private static double Rms(float[] samples) => Math.Sqrt(samples.Average(s => (double)s * s));

        [Fact]
        public void ThePlaybackChainChangesSpeedWithoutPitchMixesToMonoAndScales()
        {
            var normal = Render(1, false, 1);
            var fast = Render(2, false, 1);
            var mono = Render(1, true, 0.5);

            Assert.Equal((2, 44100), (normal.Channels, normal.Rate));
            Assert.InRange(normal.Samples.Length / 2 / 44100.0, 2.9, 3.2);
            // Tempo 2 halves the length, yet both channels keep their pitch: about 440 Hz left and
            // 660 Hz right.
            Assert.InRange(fast.Samples.Length / (double)normal.Samples.Length, 0.45, 0.55);
            Assert.InRange(Hz(Channel(normal.Samples, 0), 44100), 430, 450);
            Assert.InRange(Hz(Channel(fast.Samples, 0), 44100), 430, 450);
            Assert.InRange(Hz(Channel(fast.Samples, 1), 44100), 645, 675);
            Assert.Equal(Channel(mono.Samples, 0), Channel(mono.Samples, 1));
            // Mono puts (L + R) / 2 on both sides, and a gain of 0.5 halves it.
            double mixed = Rms(normal.Samples.Select((s, i) => i % 2 == 0 ? (s + normal.Samples[i + 1]) / 2 : 0f).Where((s, i) => i % 2 == 0).ToArray());
            Assert.Equal(mixed * 0.5, Rms(Channel(mono.Samples, 0)), 2);
        }

        [Fact]
        public void APendingModelThatIsAlreadyDownloadedIsSelectedAtLaunch()
        {
            string models = new TranscriptionOptions().ModelDirectory;
            Directory.CreateDirectory(models);
            // A 2 MB ggml-small.bin in the model folder counts as already downloaded, so
            // ResumeAtLaunch selects it without a download.
            File.WriteAllBytes(Path.Combine(models, "ggml-small.bin"), new byte[2 * 1024 * 1024]);
            new TranscriptionSettings { Model = "base", PendingModel = "small" }.Save();
            int selected = 0;
            EventHandler onSelected = (s, e) => selected++;
            PendingModelDownloads.ModelSelected += onSelected;
            try
            {
                PendingModelDownloads.ResumeAtLaunch();

                var settings = TranscriptionSettings.Load();
                // The model switches, the pending id is cleared and ModelSelected is raised
                // exactly once.
                Assert.Equal(("small", null, 1), (settings.Model, settings.PendingModel, selected));

                // An id that names no model is dropped, not downloaded.
                new TranscriptionSettings { PendingModel = "no-such-model" }.Save();
                PendingModelDownloads.ResumeAtLaunch();
                Assert.Null(TranscriptionSettings.Load().PendingModel);
                // Dropping an unknown id raises no ModelSelected.
                Assert.Equal(1, selected);
            }
            finally
            {
                // The event is static, so the handler is removed even when an assert fails.
                PendingModelDownloads.ModelSelected -= onSelected;
            }
        }
    }
}
