using System;
using System.IO;
using System.Text;

namespace EvtaTec.Transcription.Tests
{
    /// <summary>Test data made on the spot: PCM-16 WAV files and temporary folders.</summary>
    internal static class TestAudio
    {
        public static string NewFolder()
        {
            // Each call gets its own GUID-named folder, so tests running in parallel never share
            // files.
            string folder = Path.Combine(Path.GetTempPath(), "dcr-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>One sine per channel (0 Hz is silence), interleaved PCM-16.</summary>
        public static void WriteWav(string path, int sampleRate, double seconds, params double[] channelHz)
        {
            int channels = channelHz.Length;
            // Frames are truncated to whole samples, for example 44100 Hz × 2 s = 88200.
            int frames = (int)(sampleRate * seconds);
            using var w = new BinaryWriter(File.Create(path), Encoding.ASCII);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the 36 header bytes after this field plus the data; 16 kHz × 2 s ×
            // 2 channels × 2 bytes is 128000, so the field is 128036.
            w.Write(36 + frames * channels * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk is 16 bytes long, and format 1 means plain PCM.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)channels);
            w.Write(sampleRate);
            // The byte rate and block align follow from 2 bytes per sample per channel.
            w.Write(sampleRate * channels * 2);
            w.Write((short)(channels * 2));
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(frames * channels * 2);
            for (int i = 0; i < frames; i++)
                foreach (double hz in channelHz)
                    w.Write((short)(Math.Sin(2 * Math.PI * hz * i / sampleRate) * 16000));
        }

        /// <summary>Sign changes per second, twice the frequency of a pure tone.</summary>
        public static double ZeroCrossingsPerSecond(float[] samples, int sampleRate)
        {
            int crossings = 0;
            for (int i = 1; i < samples.Length; i++)
                if ((samples[i - 1] < 0) != (samples[i] < 0)) crossings++;
            // Dividing by the length in seconds gives a rate, for example about 880 for a 440 Hz
            // tone.
            return crossings * (double)sampleRate / samples.Length;
        }
    }
}
