using System;

namespace EvtaTec.Transcription.Audio
{
    // The stateful counterpart of LinearResampler: input arrives in blocks and each output
    // sample comes out exactly once, for any rate pair.
    internal sealed class StreamingLinearResampler
    {
        private readonly bool _passthrough;
        private readonly double _ratio; // outputRate / inputRate
        private int _windowCount;
        private long _windowStart;       // absolute index of _window[0]
        private long _received;          // input samples consumed so far
        private long _next;              // next output index to produce
        private bool _finished;
        /// <summary>
        /// Holds only input still needed. The start index tracks its absolute offset, so memory
        /// stays bounded over long streams.
        /// </summary>
        private float[] _window = new float[4096];

        public StreamingLinearResampler(int inputRate, int outputRate)
        {
            _passthrough = inputRate == outputRate;
            _ratio = (double)outputRate / inputRate;
        }

        public long Produced { get { return _next; } }

        /// <summary>
        /// Blocks must be passed in order. Output for the last input sample waits for Finish,
        /// except in passthrough. Throws after Finish.
        /// </summary>
        public void Process(float[] input, int offset, int count, FloatBuffer output)
        {
            if (_finished)
                throw new InvalidOperationException("Resampler already finished.");

            if (count <= 0)
                return;

            if (_passthrough)
            {
                output.AddRange(input, offset, count);
                _received += count;
                _next += count;
                return;
            }

            Append(input, offset, count);
            _received += count;

            // Output i reads inputs i0 and i0 + 1 where i0 = (long)(i / ratio),
            // so it is only producible once both have been received.
            while (true)
            {
                double src = _next / _ratio;
                long i0 = (long)src;
                // Example with 16 kHz to 48 kHz: output 5 reads inputs 1 and 2, so it waits until
                // 3 inputs have arrived.
                if (i0 + 1 >= _received)
                    break;

                Emit(src, i0, _received - 1, output);
            }

            // Inputs below i0 of the next output are never read again.
            DropBefore((long)(_next / _ratio));
        }

        // Call once after the last block: leaves exactly the length the
        // batch resampler produces (floor(received * ratio)).
        public void Finish(FloatBuffer output)
        {
            if (_finished)
                return;

            _finished = true;

            // Passthrough has already emitted every sample as it arrived.
            if (_passthrough || _received == 0)
                return;

            long expected = (long)(_received * _ratio);
            long last = _received - 1;

            // The last outputs clamp to the final input, as the batch resampler does.
            while (_next < expected)
            {
                double src = _next / _ratio;
                Emit(src, (long)src, last, output);
            }

            // Trims any output produced past the expected length.
            if (_next > expected)
            {
                output.Truncate(output.Count - (int)(_next - expected));
                _next = expected;
            }
        }

        private void Emit(double srcPos, long idx, long last, FloatBuffer output)
        {
            double frac = srcPos - idx;
            float a = At(idx < last ? idx : last);
            float b = At(idx + 1 < last ? idx + 1 : last);

            output.Add((float)(a + (b - a) * frac));
            _next++;
        }

        private float At(long absoluteIndex)
        {
            // idx must not have been dropped. DropBefore keeps every index at or above the next
            // output's i0.
            return _window[(int)(absoluteIndex - _windowStart)];
        }

        private void Append(float[] input, int offset, int count)
        {
            if (_windowCount + count > _window.Length)
                Array.Resize(ref _window, Math.Max(_window.Length * 2, _windowCount + count));

            Array.Copy(input, offset, _window, _windowCount, count);
            _windowCount += count;
        }

        private void DropBefore(long absoluteIndex)
        {
            // Never drops past the samples held, or back before the window start.
            int drop = (int)Math.Min(_windowCount, Math.Max(0L, absoluteIndex - _windowStart));
            if (drop == 0)
                return;

            Array.Copy(_window, drop, _window, 0, _windowCount - drop);
            _windowCount -= drop;
            _windowStart += drop;
        }
    }
}
