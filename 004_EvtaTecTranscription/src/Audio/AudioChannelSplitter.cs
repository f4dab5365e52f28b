using System;
using System.IO;

namespace EvtaTec.Transcription.Audio
{
    // Splits the recording into one mono track per channel, at the rate the
    // recognizer expects, in a single pass over the file.
    public sealed class AudioChannelSplitter
    {
        private const int BlockSamples = 16384;

        public const int TargetSampleRate = SplitAudio.SampleRate;

        public SplitAudio Split(string path)
        {
            return Split(path, null);
        }

        // maxSeconds limits how much audio is kept per channel.
        public SplitAudio Split(string path, int? maxSeconds)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new FileNotFoundException("Audio file not found", path);

            string extension = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();

            // Only a ".mp3" extension, in any case, goes to NLayer. Everything else is read as
            // WAV.
            using (ISampleSource source = extension == ".mp3"
                ? (ISampleSource)new Mp3Decoder(path)
                : new WavSampleSource(path))
            {
                return Split(source, maxSeconds);
            }
        }

        /// <summary>
        /// Output is at most two channels. Only source channels 0 and 1 are kept, so a third or
        /// later channel is dropped. A zero or negative maxSeconds means no limit.
        /// </summary>
        internal static SplitAudio Split(ISampleSource source, int? maxSeconds)
        {
            int sourceChannels = source.Channels;

            bool isStereo = sourceChannels > 1;
            int outputChannels = isStereo ? 2 : 1;

            long limit = (maxSeconds.HasValue && maxSeconds.Value > 0)
                ? (long)maxSeconds.Value * TargetSampleRate
                : long.MaxValue;

            var resamplers = new StreamingLinearResampler[outputChannels];
            var buffers = new FloatBuffer[outputChannels];
            // Upsampling can emit several samples per input sample, so the estimate is scaled.
            long perChannel = (long)(source.EstimatedFrames * ((double)TargetSampleRate / source.SampleRate)) + 1024;
            perChannel = Math.Min(perChannel, limit);
            for (int c = 0; c < outputChannels; c++)
            {
                resamplers[c] = new StreamingLinearResampler(source.SampleRate, TargetSampleRate);
                buffers[c] = new FloatBuffer(perChannel);
            }

            // Block size covers a whole number of frames so channels never desynchronise mid-block.
            var sourceBlock = new float[(BlockSamples - BlockSamples % Math.Max(1, sourceChannels)) + sourceChannels];
            var channelBlock = new float[sourceBlock.Length / Math.Max(1, sourceChannels) + 1];
            var otherChannelBlock = new float[channelBlock.Length];

            // Samples past a block that did not end on a frame boundary, carried forward.
            int carried = 0;

            while (true)
            {
                // Carried samples already sit at the block's front, so new data is read in after
                // them.
                int read = source.Read(sourceBlock, carried, sourceBlock.Length - carried);
                if (read <= 0)
                    break;

                int total = carried + read;

                if (!isStereo)
                {
                    // Mono takes samples directly, since a single channel has no partial frames.
                    resamplers[0].Process(sourceBlock, 0, total, buffers[0]);
                    carried = 0;
                }
                else
                {
                    int frames = total / sourceChannels;
                    for (int i = 0, p = 0; i < frames; i++, p += sourceChannels)
                    {
                        channelBlock[i] = sourceBlock[p];
                        otherChannelBlock[i] = sourceBlock[p + 1];
                    }

                    resamplers[0].Process(channelBlock, 0, frames, buffers[0]);
                    resamplers[1].Process(otherChannelBlock, 0, frames, buffers[1]);

                    // Any leftover partial frame is moved to the front so the next read completes
                    // it.
                    carried = total - frames * sourceChannels;
                    if (carried > 0)
                        Array.Copy(sourceBlock, frames * sourceChannels, sourceBlock, 0, carried);
                }

                // Once the first channel has reached the cap there is nothing left to decode.
                if (buffers[0].Count >= limit)
                    break;
            }

            // Track reaching the cap is not the same as the recording being longer: only a
            // next frame proves that audio was actually cut off.
            bool capped = buffers[0].Count >= limit;
            // Output past the cap, or one more successful read, proves audio was cut off. Exactly
            // reaching the cap at the end of the file does not.
            bool wasCapped = capped && (buffers[0].Count > limit || source.Read(sourceBlock, 0, sourceBlock.Length) > 0);

            var channels = new float[outputChannels][];
            for (int c = 0; c < outputChannels; c++)
            {
                // Capped tracks skip Finish, so the resampler's tail is not added after the
                // truncation.
                if (capped)
                    buffers[c].Truncate((int)limit);
                else
                    resamplers[c].Finish(buffers[c]);
                channels[c] = buffers[c].ToArray();
                buffers[c] = null; // release the build-time list
            }

            return new SplitAudio
            {
                IsStereo = isStereo,
                Channels = channels,
                WasCapped = wasCapped
            };
        }
    }

    // Decodes MP3 files to float samples with NLayer.
    internal sealed class Mp3Decoder : ISampleSource, IDisposable
    {
        private readonly NLayer.MpegFile _mp3;
        public Mp3Decoder(string path) { _mp3 = new NLayer.MpegFile(path); }
        public int Channels { get { return _mp3.Channels; } }
        public int SampleRate { get { return _mp3.SampleRate; } }
        public long EstimatedFrames
        {
            get
            {
                // Double so a corrupt or over-long header cannot overflow into a
                // negative capacity.
                double frames = _mp3.Duration.TotalSeconds * _mp3.SampleRate;
                // A zero estimate is allowed. The buffer then starts at 1024 samples and grows.
                return frames > 0 && frames < long.MaxValue ? (long)frames : 0;
            }
        }
        public int Read(float[] buffer, int offset, int count) { return _mp3.ReadSamples(buffer, offset, count); }
        public void Dispose() { _mp3.Dispose(); }
    }
}
