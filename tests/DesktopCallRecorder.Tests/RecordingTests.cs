using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reactive.Concurrency;
using Autofac;
using DynamicData.Kernel;
using EvtaTec.RxUiWpf.ViewModels;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;
using AudioStreamer.Mp3;
using NAudio.Wave;
using NLayer;
using Xunit;

namespace DesktopCallRecorder.Tests
{
    /// <summary>
    /// The capture pipeline from the device buffers on (Linux has no capture device): PCM written into
    /// the microphone's and the speakers' RecordingBuffers, read through ConcatenatedWaveProvider by
    /// Mp3Recorder as AudioCaptureManager.StartWriting starts it, encoded by LAME, decoded by NLayer.
    /// </summary>
    [Collection("Shared files")] // Mp3Recorder logs through DiagnosticLog, whose file the log test counts.
    public class RecordingTests
    {
        /// <summary>
        /// Every buffer and tone here runs at this rate. The decoded MP3s are read at 32000 Hz
        /// instead.
        /// </summary>
        private const int Rate = ReconnectingRecorder.SampleRate;

        internal static RecordingBuffer NewBuffer(WaveFormat format = null)
        {
            var buffer = new RecordingBuffer(format ?? new WaveFormat(Rate, 16, 1));
            // A minute of room, while no test writes more than three seconds ahead of a read.
            buffer.SetMaxDuration(TimeSpan.FromMinutes(1));
            buffer.SetAllowOverflow(true);
            return buffer;
        }

        /// <summary>Writes a sine as a device would, in 100 ms blocks of 16-bit samples.</summary>
        internal static void WriteTone(RecordingBuffer buffer, double frequency, double seconds, double amplitude = 0.5)
        {
            // For example, 1.5 s gives 1.5 × Rate samples, written in blocks of Rate / 10.
            // Math.Min shortens the last block.
            int total = (int)(seconds * Rate);
            for (int start = 0; start < total; start += Rate / 10)
            {
                int count = Math.Min(Rate / 10, total - start);
                // Two bytes for each 16-bit mono sample.
                var block = new byte[count * 2];
                // The phase uses start + i, the sample's place in the whole tone, so consecutive
                // blocks join without a jump in the wave.
                for (int i = 0; i < count; i++)
                    BitConverter.TryWriteBytes(block.AsSpan(i * 2), (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * frequency * (start + i) / Rate)));
                buffer.Write(block, 0, block.Length);
            }
        }

        /// <summary>Starts the writer on the two buffers as AudioCaptureManager.StartWriting does.</summary>
        internal static Mp3Recorder StartWriting(EncoderSettings settings, RecordingBuffer mic, RecordingBuffer speakers, string path)
        {
            var recorder = new Mp3Recorder();
            // The WAV copies are only written when WriteWaveCopies is set; the stereo test checks
            // that none appears without it.
            recorder.SetOutputPaths(Path.ChangeExtension(path, ".mic.wav"), Path.ChangeExtension(path, ".spk.wav"));
            recorder.StartWithStreams(settings, new ConcatenatedWaveProvider(mic, mic), new ConcatenatedWaveProvider(speakers, speakers), new FileStream(path, FileMode.Create));
            return recorder;
        }

        /// <summary>The MP3's samples, interleaved, with its rate, channels and duration as NLayer reads them.</summary>
        private static float[] Decode(string path, out int rate, out int channels, out TimeSpan duration)
        {
            using (var file = new MpegFile(path))
            {
                rate = file.SampleRate;
                channels = file.Channels;
                duration = file.Duration;
                var samples = new List<float>();
                var block = new float[4096];
                int read;
                while ((read = file.ReadSamples(block, 0, block.Length)) > 0)
                    samples.AddRange(block.Take(read));
                return samples.ToArray();
            }
        }

        /// <summary>The power of one frequency in one channel (Goertzel).</summary>
        private static double Power(float[] samples, int channel, int channels, double frequency, int rate)
        {
            // For example, 440 Hz at 32000 Hz gives 2 × cos(0.0864) ≈ 1.9925.
            double coefficient = 2 * Math.Cos(2 * Math.PI * frequency / rate), s1 = 0, s2 = 0;
            // Stepping by channels reads one channel of the interleaved samples.
            for (int i = channel; i < samples.Length; i += channels)
            {
                double s0 = samples[i] + coefficient * s1 - s2;
                s2 = s1;
                s1 = s0;
            }
            // The squared magnitude is not normalised, so the tests only compare powers taken from
            // the same samples.
            return s1 * s1 + s2 * s2 - coefficient * s1 * s2;
        }

        [Fact]
        public void StereoPutsTheMicrophoneLeftAndTheSpeakersRight()
        {
            string path = Path.Combine(TestEnvironment.NewFolder(), "call.mp3");
            RecordingBuffer mic = NewBuffer(), speakers = NewBuffer();
            WriteTone(mic, 440, 3);
            WriteTone(speakers, 1000, 3);

            StartWriting(new EncoderSettings { Bitrate = 64, Mode = MpegMode.STEREO }, mic, speakers, path).StopRecording();

            float[] samples = Decode(path, out int rate, out int channels, out _);
            Assert.Equal(32000, rate);
            Assert.Equal(2, channels);
            // Sample count / 2 channels / 32000 gives seconds. Three seconds were written, and the
            // range allows for encoder padding.
            Assert.InRange(samples.Length / 2 / 32000.0, 2.85, 3.2);
            // A factor of 100 is 20 dB between the wanted tone and the other side's.
            Assert.True(Power(samples, 0, 2, 440, 32000) > 100 * Power(samples, 0, 2, 1000, 32000), "left is the microphone");
            Assert.True(Power(samples, 1, 2, 1000, 32000) > 100 * Power(samples, 1, 2, 440, 32000), "right is the speakers");
            // The writer has read the microphone buffer empty by the time it stops.
            Assert.Equal(TimeSpan.Zero, mic.BufferedDuration);
            Assert.False(File.Exists(Path.ChangeExtension(path, ".mic.wav")));
        }

        [Fact]
        public void MonoMixesBothSidesAndItsWavCopiesHoldAllThatWasEncoded()
        {
            string path = Path.Combine(TestEnvironment.NewFolder(), "call.mp3");
            RecordingBuffer mic = NewBuffer(), speakers = NewBuffer();
            WriteTone(mic, 440, 3);
            WriteTone(speakers, 1000, 3);

            StartWriting(new EncoderSettings { Bitrate = 32, Mode = MpegMode.MONO, WriteWaveCopies = true }, mic, speakers, path).StopRecording();

            float[] samples = Decode(path, out int rate, out int channels, out TimeSpan duration);
            Assert.Equal(32000, rate);
            Assert.Equal(1, channels);
            Assert.InRange(samples.Length / 32000.0, 2.85, 3.2);
            Assert.InRange(duration.TotalSeconds, 2.85, 3.2);
            double p440 = Power(samples, 0, 1, 440, 32000), p1000 = Power(samples, 0, 1, 1000, 32000);
            // Both tones were written at the same amplitude, so a ratio near 1 shows an even mix.
            Assert.InRange(p440 / p1000, 0.5, 2.0);
            // 700 Hz is in neither tone. Its low power shows that the 440 Hz power is the tone,
            // not noise.
            Assert.True(p440 > 100 * Power(samples, 0, 1, 700, 32000));
            foreach (string copy in new[] { ".mic.wav", ".spk.wav" })
            {
                using (var wav = new WaveFileReader(Path.ChangeExtension(path, copy)))
                {
                    Assert.Equal(Rate, wav.WaveFormat.SampleRate);
                    // The copies hold the input at Rate, at most the three seconds written, since
                    // they hold what was encoded.
                    Assert.InRange(wav.TotalTime.TotalSeconds, 2.85, 3.0);
                }
            }
        }

        [Fact]
        public void APauseLeavesItsTimeOutOfTheFileAndTheClock()
        {
            string path = Path.Combine(TestEnvironment.NewFolder(), "call.mp3");
            RecordingBuffer mic = NewBuffer(), speakers = NewBuffer();
            WriteTone(mic, 440, 1.5);
            WriteTone(speakers, 1000, 1.5);
            Mp3Recorder recorder = StartWriting(new EncoderSettings { Bitrate = 64, Mode = MpegMode.JOINT_STEREO }, mic, speakers, path);

            // AudioCaptureManager.Pause: the devices stop (nothing is written) and so does the clock.
            recorder.StopTimer();
            // 2.5 s is longer than the 1.0 s bound on the recorded time below. A clock that kept
            // running through the pause would fail that bound.
            Thread.Sleep(2500);
            recorder.ResumeTimer();
            WriteTone(mic, 440, 1.5);
            WriteTone(speakers, 1000, 1.5);
            recorder.StopRecording();

            // The file holds only the three seconds written, none of the pause.
            Assert.InRange(Decode(path, out _, out _, out _).Length / 2 / 32000.0, 2.85, 3.2);
            // The writer's summary gives, after its label, the audio read and the time recorded.
            string[] summary = DiagnosticLog.GetEntries().Last(e => e.Contains("#-666962034 (#-666964578,")).Split('(', ')')[1].Split(", ");
            // The invariant culture keeps the test machine's decimal separator from changing how
            // the numbers are read.
            Assert.InRange(double.Parse(summary[1], CultureInfo.InvariantCulture), 2.9, 3.01);
            Assert.InRange(double.Parse(summary[2], CultureInfo.InvariantCulture), 0, 1.0);
        }

        [Fact]
        public void TheLevelPeaksSinceTheLastLookAndMutedAudioIsSilence()
        {
            RecordingBuffer mic = NewBuffer();
            WriteTone(mic, 440, 0.2, 0.25);
            // A 0.25 amplitude peaks near a quarter of full scale. The second call gives 0 because
            // taking the peak resets it.
            Assert.InRange(mic.TakePeak(), 0.24f, 0.26f);
            Assert.Equal(0f, mic.TakePeak());

            mic.muted = true;
            WriteTone(mic, 440, 0.2, 0.9);
            Assert.Equal(0f, mic.TakePeak());
            // Seconds × Rate × 2 bytes reads everything buffered: both 0.2 s writes.
            var read = new byte[(int)(mic.BufferedDuration.TotalSeconds * Rate * 2)];
            mic.Read(read, 0, read.Length);
            // The first half, written before the mute, holds the tone. The muted second half is
            // zeros.
            Assert.Contains(read, b => b != 0);
            Assert.All(read.Skip(read.Length / 2), b => Assert.Equal(0, b));

            // A device's float samples peak the same way.
            RecordingBuffer speakers = NewBuffer(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
            // The peak is the largest magnitude, so -0.8 gives 0.8.
            byte[] block = new[] { 0.1f, -0.8f, 0.3f, 0.2f }.SelectMany(f => BitConverter.GetBytes(f)).ToArray();
            speakers.Write(block, 0, block.Length);
            Assert.Equal(0.8f, speakers.TakePeak());
        }

        [Fact]
        public void AnotherDeviceGoesOnInTheSameStream()
        {
            RecordingBuffer first = NewBuffer(), second = NewBuffer();
            WriteTone(first, 440, 1);
            var stream = new ConcatenatedWaveProvider(first, first);
            // 60 s is the minute set in NewBuffer.
            Assert.Equal(60, stream.GetBufferCapacity().TotalSeconds);
            // One second of 16-bit mono is Rate × 2 bytes.
            Assert.Equal(Rate * 2, stream.GetBufferedByteCount());
            // Rate bytes is half a second, which is the offset the switch reports below.
            stream.Read(new byte[Rate], 0, Rate);

            WriteTone(second, 440, 2);
            stream.Switch(second, second);
            // After the switch, only the new device's two seconds count as buffered.
            Assert.Equal(2, stream.GetBufferedDuration().TotalSeconds, 3);
            Assert.Equal(1, stream.GetSwitchCount());
            Assert.Equal(0.5, stream.GetLastSwitchOffset().TotalSeconds, 3);

            Assert.Null(CandidateSelector.SelectFirstUnlisted("b", new[] { "a", "B" }));
            Assert.Equal("a", CandidateSelector.SelectFirstUnlisted("c", new[] { "a", "b" }));
        }

        [Fact]
        public void WhileTheMenuHasTheRecorderOffNothingIsRecorded()
        {
            // Commands run at once on the calling thread, so their results can be asserted
            // straight after Execute.
            RxApp.MainThreadScheduler = ImmediateScheduler.Instance;
            using var bootstrapper = new AppBootstrapper();
            bootstrapper.InitializeState();
            var container = bootstrapper.GetContainer();
            var settings = container.Resolve<IValueObservable>();
            var menu = container.Resolve<MenuViewModel>();
            using (var db = new NotificationDbContext(container.Resolve<DbContextOptions<NotificationDbContext>>()))
            {
                // The bootstrapper uses the shared database, so rows from earlier tests are
                // removed first.
                db.Recordings.RemoveRange(db.Recordings);
                db.SaveChanges();
            }
            int started = 0;
            var recorder = ToneEncoder.Recorder(container, TestEnvironment.NewFolder(), () => started++);
            try
            {
                menu.ToggleOnOffRecorder.Execute().Subscribe();

                Assert.Equal("Recorder ON", menu.RecorderSwitchLabel);
                Assert.Contains("the recorder is off", recorder.Start());
                Assert.Equal((0, false), (started, recorder.IsRecording));
            }
            finally
            {
                // The switch is turned back on even when an assert fails, because later tests read
                // the same settings file.
                if (!settings.GetSettings().toRecord) settings.SwitchOnOff();
            }
            // With the recorder on again, Start succeeds and the encoder factory runs exactly
            // once.
            Assert.Null(recorder.Start());
            recorder.Stop();
            Assert.Equal(1, started);
        }

        [Fact]
        public void ARecordingTheLibraryIsStillReadingIsTaggedOnceTheReadLetsGo()
        {
            using var bootstrapper = new AppBootstrapper();
            bootstrapper.InitializeState();
            var container = bootstrapper.GetContainer();
            using (var db = new NotificationDbContext(container.Resolve<DbContextOptions<NotificationDbContext>>()))
            {
                db.Recordings.RemoveRange(db.Recordings);
                db.SaveChanges();
            }
            var recorder = ToneEncoder.Recorder(container, TestEnvironment.NewFolder());
            var library = container.Resolve<IRecordingLibrary>();
            TestEnvironment.StartAfterFirstScan(library);
            Assert.Null(recorder.Start());

            // A read such as the library's on the new file, let go a second after the recording stops.
            var read = new FileStream(recorder.CurrentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The read is let go a second after Stop begins. The tags must still be written once
            // it is.
            System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ => read.Dispose());
            string path = recorder.Stop();

            using (var file = TagLib.File.Create(path))
                Assert.Equal(("Manual recording", "mic+loopback|Manual"), (file.Tag.Title, file.Tag.Album));
            // The library's row takes the title only after the tags are written, so the test waits
            // for it.
            TestEnvironment.WaitFor(() => library.Recordings.Lookup(path).ValueOrDefault()?.Title == "Manual recording");
            RecordingItem item = library.Recordings.Lookup(path).ValueOrDefault();
            Assert.Equal(("Manual recording", "mic+loopback|Manual"), (item?.Title, item?.App));
        }
    }

    /// <summary>
    /// A call's devices as the tests have them: a second of tone on each side, written by the
    /// program's own Mp3Recorder as AudioCaptureManager writes what its devices give.
    /// </summary>
    internal sealed class ToneEncoder : AudioEncoder
    {
        private Mp3Recorder writer;

        /// <summary>The program's recorder on the container's settings, recording state and fair usage, recording into folder.</summary>
        public static CallRecorder Recorder(IContainer container, string folder, Action started = null)
        {
            // The concrete service is needed to set and save the folder.
            var settings = (RecorderSettingsService)container.Resolve<IValueObservable>();
            settings.Change(s => s.Folder = folder);
            settings.SaveSettings();
            // The factory runs at each start, which is how the tests count starts.
            return new CallRecorder(settings, container.Resolve<IObservableState>(), container.Resolve<FairUsageMonitor>(), _ =>
            {
                started?.Invoke();
                return new ToneEncoder();
            });
        }

        public ActivationReport StartCapture(string captureName, string renderName, string captureId, string renderId, string path, bool resume = false, IStringListSource names = null)
        {
            RecordingBuffer mic = RecordingTests.NewBuffer(), speakers = RecordingTests.NewBuffer();
            RecordingTests.WriteTone(mic, 440, 1);
            RecordingTests.WriteTone(speakers, 1000, 1);
            // The tones are in the buffers before the writer starts, so each recording holds about
            // one second.
            writer = RecordingTests.StartWriting(new EncoderSettings { Bitrate = 64, Mode = MpegMode.STEREO }, mic, speakers, path);
            return new ActivationReport { IsCleared = true };
        }

        /// <summary>
        /// Null-conditional, since Shutdown can come without a StartCapture.
        /// </summary>
        public void Shutdown() => writer?.StopRecording();
        public void Pause() { }
        public void Resume() { }
        public bool IsPaused { get; set; }
        public bool IsSuspended { get; set; }
        public float GetCaptureVolume() => 0;
        public float GetRenderVolume() => 0;
    }
}
