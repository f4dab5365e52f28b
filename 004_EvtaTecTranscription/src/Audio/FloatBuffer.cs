using System;

namespace EvtaTec.Transcription.Audio
{
    // A growable float list for callers that only ever append and read back.
    // It grows by half its size rather than doubling, which keeps memory spikes down
    // for long recordings.
    internal sealed class FloatBuffer
    {
        private float[] _items;
        private int _count;

        public FloatBuffer(long capacityHint)
        {
            // Clamped to 16 up to 2^30-1, so a huge or negative hint cannot overflow the int array
            // size.
            _items = new float[(int)Math.Max(16, Math.Min(capacityHint, 1073741823))];
        }

        public int Count { get { return _count; } }

        public void Add(float value)
        {
            if (_count == _items.Length)
                Grow(_count + 1);

            _items[_count++] = value;
        }

        public void AddRange(float[] source, int offset, int count)
        {
            if (count <= 0)
                return;

            if (_count + count > _items.Length)
                Grow(_count + count);

            Array.Copy(source, offset, _items, _count, count);
            _count += count;
        }

        public void Truncate(int length)
        {
            if (length < _count)
                _count = Math.Max(0, length);
        }

        public float[] ToArray()
        {
            // Returns the internal array itself when full, to avoid a copy. The buffer must not be
            // used after that call.
            if (_count == _items.Length)
                return _items;

            var copy = new float[_count];
            Array.Copy(_items, copy, _count);
            return copy;
        }

        private void Grow(int needed)
        {
            long proposed = Math.Max(needed, (long)_items.Length + _items.Length / 2);
            // Growth is capped at 2147483583 elements, near the runtime's array limit. Needed
            // counts above that are not met.
            Array.Resize(ref _items, (int)Math.Min(proposed, 2147483583));
        }
    }
}
