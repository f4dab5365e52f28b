// Stand-in for the SoundTouch.Net package's SoundTouchProcessor: that package is not served. Only the
// members the repository calls (002 SoundTouchSampleProvider): SampleRate, Channels, Tempo,
// PutSamples, ReceiveSamples, Flush and Clear. It does a real tempo change that keeps the pitch, by
// a WSOLA time stretch (waveform-similarity overlap-add) over interleaved float samples, written
// for this repository.
using System;

namespace SoundTouch
{
    /// <summary>
    /// Changes the tempo of interleaved float audio without changing its pitch. Samples go in with
    /// PutSamples and come out with ReceiveSamples; counts are in frames (one sample per channel).
    /// Tempo 2 plays twice as fast (half the frames come out), 0.5 half as fast.
    /// </summary>
    /// <remarks>
    /// The input is cut into overlapping segments of about 40 ms. Each one starts near the point
    /// where the tempo puts it (the "nominal" position), shifted by up to about 15 ms to where its
    /// first 8 ms look most like the last 8 ms of the segment before (normalised
    /// cross-correlation), and the two are cross-faded over those 8 ms. Each segment adds
    /// (segment - overlap) frames of output while the nominal position moves on by Tempo times as
    /// many input frames, so the length changes by 1/Tempo and the waveform, hence the pitch, is
    /// kept. At Tempo 1 the exact continuation is always among the candidates and matches
    /// perfectly, so the audio passes through unchanged (apart from float rounding in the fade).
    /// The processor holds back about 55 ms of input (more above Tempo 1.7); Flush pushes it out.
    /// Below Tempo 1 the last few tens of milliseconds of a flushed stream fade towards silence,
    /// as the last segment runs past the end of the input.
    /// </remarks>
    public sealed class SoundTouchProcessor
    {
        private const double SegmentSeconds = 0.040;
        private const double OverlapSeconds = 0.008;
        private const double SeekSeconds = 0.015;
        /// <summary>The seek window is first searched in steps of this many frames, then around the best one frame by frame.</summary>
        private const int CoarseStep = 4;

        private int _sampleRate = 44100;
        private int _channels = 1;
        private double _tempo = 1.0;

        private int _segment;   // frames in one segment
        private int _overlap;   // frames cross-faded between segments
        private int _seek;      // candidate start offsets 0.._seek-1 from the nominal position
        private float[] _fadeIn;

        private readonly FrameFifo _input = new FrameFifo();
        private readonly FrameFifo _output = new FrameFifo();
        /// <summary>Last _overlap frames of the previous segment, not yet output (they are faded into the next segment).</summary>
        private float[] _tail;
        /// <summary>Where _tail's first frame sits in _input (frame 0 = nominal position); negative once those frames were dropped.</summary>
        private int _tailSource;
        private bool _started;
        /// <summary>Fraction of a frame the nominal position still has to move on.</summary>
        private double _skipFraction;

        public SoundTouchProcessor()
        {
            Configure();
        }

        /// <summary>Sample rate in Hz; sets the segment lengths. Changing it drops the buffered audio.</summary>
        public int SampleRate
        {
            get => _sampleRate;
            set
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), "The sample rate must be positive.");
                _sampleRate = value;
                Configure();
            }
        }

        /// <summary>Interleaved channels in one frame. Changing it drops the buffered audio.</summary>
        public int Channels
        {
            get => _channels;
            set
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), "The channel count must be positive.");
                _channels = value;
                Configure();
            }
        }

        /// <summary>Playback speed with the pitch kept: 1 = unchanged, 2 = twice as fast. Takes effect with the next segment.</summary>
        public double Tempo
        {
            get => _tempo;
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(value), "The tempo must be a positive number.");
                _tempo = value;
            }
        }

        /// <summary>Adds <paramref name="numSamples"/> frames (numSamples × Channels floats) from the start of <paramref name="samples"/>.</summary>
        public void PutSamples(ref ReadOnlySpan<float> samples, int numSamples)
        {
            if (numSamples <= 0) return;
            if ((long)numSamples * _channels > samples.Length)
                throw new ArgumentOutOfRangeException(nameof(numSamples), "The span holds fewer frames than numSamples.");
            _input.Append(samples.Slice(0, numSamples * _channels));
            Process();
        }

        /// <summary>
        /// Moves up to <paramref name="maxSamples"/> processed frames (no more than fit in
        /// <paramref name="outBuffer"/>) to the start of <paramref name="outBuffer"/>.
        /// </summary>
        /// <returns>The number of frames written; 0 when more input (or a Flush) is needed.</returns>
        public int ReceiveSamples(ref Span<float> outBuffer, int maxSamples)
        {
            int frames = Math.Min(Math.Min(maxSamples, outBuffer.Length / _channels), _output.Frames);
            if (frames <= 0) return 0;
            _output.Read(frames).CopyTo(outBuffer);
            _output.Remove(frames);
            return frames;
        }

        /// <summary>
        /// Ends the stream: everything put in so far is processed and made ready for
        /// ReceiveSamples, with the output length the tempo gives for it. Samples put in afterwards
        /// start a new stream.
        /// </summary>
        public void Flush()
        {
            Process();
            if (!_started && _input.Frames == 0) return;

            // Each step outputs (segment - overlap) frames for Tempo times as many input frames,
            // so the input from the nominal position on is owed Frames / Tempo more frames of
            // output (the held tail is the start of them).
            int target = (int)Math.Round((_input.Frames - _skipFraction) / _tempo);

            int outputBefore = _output.Frames;
            // Silence after the end lets the last segments be taken; what they add past the
            // target is cut off below.
            while (_output.Frames - outputBefore + (_started ? _overlap : 0) < target)
            {
                int missing = FramesNeeded - _input.Frames;
                if (missing > 0) _input.AppendZeros(missing);
                Step();
            }
            if (_started) _output.Append(_tail);
            _output.Truncate(outputBefore + target);
            ResetStream();
        }

        /// <summary>Drops all buffered input and output (after a seek).</summary>
        public void Clear()
        {
            _output.Clear();
            ResetStream();
        }

        private void Configure()
        {
            _segment = Math.Max(8, (int)(_sampleRate * SegmentSeconds));
            _overlap = Math.Max(2, (int)(_sampleRate * OverlapSeconds));
            _seek = Math.Max(1, (int)(_sampleRate * SeekSeconds));
            _fadeIn = new float[_overlap];
            for (int i = 0; i < _overlap; i++)
                _fadeIn[i] = (float)(i + 0.5) / _overlap;
            _tail = new float[_overlap * _channels];
            _input.Channels = _channels;
            _output.Channels = _channels;
            Clear();
        }

        private void ResetStream()
        {
            _input.Clear();
            _started = false;
            _tailSource = 0;
            _skipFraction = 0.0;
        }

        private void Process()
        {
            while (_input.Frames >= FramesNeeded)
                Step();
        }

        /// <summary>Takes one segment at the nominal position (shifted to the best match), outputs it and moves on.</summary>
        private void Step()
        {
            int c = _channels;
            int start;
            if (!_started)
            {
                start = 0;
                _output.Append(_input.Read(0, _segment - _overlap));
                _started = true;
            }
            else
            {
                start = BestOffset();
                ReadOnlySpan<float> head = _input.Read(start, _overlap);
                Span<float> mixed = _output.AppendSpace(_overlap);
                for (int i = 0; i < _overlap; i++)
                {
                    float fadeIn = _fadeIn[i];
                    float fadeOut = 1f - fadeIn;
                    for (int ch = 0; ch < c; ch++)
                    {
                        int n = i * c + ch;
                        mixed[n] = _tail[n] * fadeOut + head[n] * fadeIn;
                    }
                }
                _output.Append(_input.Read(start + _overlap, _segment - 2 * _overlap));
            }
            _input.Read(start + _segment - _overlap, _overlap).CopyTo(_tail);
            _tailSource = start + _segment - _overlap;

            // The nominal position moves on by Tempo times the frames this step output.
            double advance = (_segment - _overlap) * _tempo + _skipFraction;
            int skip = (int)advance;
            _skipFraction = advance - skip;
            // FramesNeeded made sure the input holds at least this many frames.
            _input.Remove(skip);
            _tailSource -= skip;
        }

        /// <summary>Input frames one step needs: the segment with its seek window, and (above about Tempo 1.7) the whole nominal advance.</summary>
        private int FramesNeeded =>
            Math.Max(_seek + _segment, (int)Math.Ceiling((_segment - _overlap) * _tempo + _skipFraction));

        /// <summary>
        /// Offset in 0.._seek-1 from the nominal position whose first _overlap frames correlate best
        /// (normalised) with the held tail. The exact continuation of the tail is tried first and
        /// wins ties, so at Tempo 1 the audio runs on unchanged.
        /// </summary>
        private int BestOffset()
        {
            int best = -1;
            double bestScore = double.NegativeInfinity;

            void Try(int offset)
            {
                if (offset < 0 || offset >= _seek) return;
                double score = Similarity(offset);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = offset;
                }
            }

            int natural = _tailSource;
            Try(natural);
            for (int offset = 0; offset < _seek; offset += CoarseStep)
                Try(offset);
            int coarse = best;
            for (int offset = coarse - CoarseStep + 1; offset < coarse + CoarseStep; offset++)
                if (offset != coarse) Try(offset);
            return best < 0 ? 0 : best;
        }

        private double Similarity(int offset)
        {
            ReadOnlySpan<float> candidate = _input.Read(offset, _overlap);
            double dot = 0.0, energy = 0.0;
            float[] tail = _tail;
            for (int i = 0; i < candidate.Length; i++)
            {
                double x = candidate[i];
                dot += x * tail[i];
                energy += x * x;
            }
            // Normalised by the candidate's energy only: the tail is the same for all candidates.
            return dot / Math.Sqrt(energy + 1e-12);
        }

        /// <summary>A growable buffer of interleaved frames, read from the front.</summary>
        private sealed class FrameFifo
        {
            private float[] _data = new float[4096];
            private int _start;   // in floats
            private int _count;   // in floats

            public int Channels { get; set; } = 1;

            public int Frames => _count / Channels;

            public void Clear()
            {
                _start = 0;
                _count = 0;
            }

            public void Append(ReadOnlySpan<float> samples)
            {
                if (samples.Length == 0) return;
                samples.CopyTo(AppendSpaceFloats(samples.Length));
            }

            public void Append(float[] samples)
            {
                Append(new ReadOnlySpan<float>(samples));
            }

            public void AppendZeros(int frames)
            {
                AppendSpaceFloats(frames * Channels).Clear();
            }

            public Span<float> AppendSpace(int frames)
            {
                return AppendSpaceFloats(frames * Channels);
            }

            private Span<float> AppendSpaceFloats(int floats)
            {
                if (_start + _count + floats > _data.Length)
                {
                    if (_count + floats <= _data.Length / 2)
                    {
                        Array.Copy(_data, _start, _data, 0, _count);
                    }
                    else
                    {
                        var bigger = new float[Math.Max(_data.Length * 2, _count + floats)];
                        Array.Copy(_data, _start, bigger, 0, _count);
                        _data = bigger;
                    }
                    _start = 0;
                }
                var span = new Span<float>(_data, _start + _count, floats);
                _count += floats;
                return span;
            }

            public ReadOnlySpan<float> Read(int frames)
            {
                return Read(0, frames);
            }

            public ReadOnlySpan<float> Read(int fromFrame, int frames)
            {
                return new ReadOnlySpan<float>(_data, _start + fromFrame * Channels, frames * Channels);
            }

            public void Remove(int frames)
            {
                int floats = Math.Min(frames * Channels, _count);
                _start += floats;
                _count -= floats;
                if (_count == 0) _start = 0;
            }

            public void Truncate(int frames)
            {
                if (frames * Channels < _count) _count = Math.Max(0, frames * Channels);
            }
        }
    }
}
