using System;
using NAudio.Wave;

/// <summary>
/// The audio one capture device delivers, kept until the MP3 writer reads it: a BufferedWaveProvider
/// in the device's format (16-bit PCM or 32-bit float) that also keeps the level for the meters.
/// </summary>
internal sealed class RecordingBuffer : IWaveProvider
{
    private readonly BufferedWaveProvider provider;
    private readonly object peakLock = new object();
    private float peak;

    /// <summary>While set, writes store silence of the same length, so the recording keeps its time.</summary>
    public volatile bool muted;

    public RecordingBuffer(WaveFormat format)
    {
        provider = new BufferedWaveProvider(format);
    }

    public WaveFormat WaveFormat => provider.WaveFormat;

    /// <summary>How much the buffer holds at most.</summary>
    public TimeSpan BufferDuration => provider.BufferDuration;

    /// <summary>How much is written and not yet read.</summary>
    public TimeSpan BufferedDuration => provider.BufferedDuration;

    public void SetMaxDuration(TimeSpan duration)
    {
        provider.BufferDuration = duration;
    }

    /// <summary>With overflow allowed, a write into a full buffer drops what does not fit instead of throwing.</summary>
    public void SetAllowOverflow(bool allow)
    {
        provider.DiscardOnBufferOverflow = allow;
    }

    public void Write(byte[] data, int offset, int count)
    {
        if (muted)
        {
            data = new byte[count];
            offset = 0;
        }
        float level = 0f;
        if (WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            for (int i = offset; i + 4 <= offset + count; i += 4)
            {
                level = Math.Max(level, Math.Abs(BitConverter.ToSingle(data, i)));
            }
        }
        else
        {
            for (int i = offset; i + 2 <= offset + count; i += 2)
            {
                level = Math.Max(level, Math.Abs(BitConverter.ToInt16(data, i) / 32768f));
            }
        }
        lock (peakLock)
        {
            peak = Math.Max(peak, level);
        }
        provider.AddSamples(data, offset, count);
    }

    /// <summary>The highest level (0 to 1) written since the last call.</summary>
    public float TakePeak()
    {
        lock (peakLock)
        {
            float level = peak;
            peak = 0f;
            return level;
        }
    }

    /// <summary>Reads what is buffered; a read past it is filled with silence.</summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        return provider.Read(buffer, offset, count);
    }
}

/// <summary>
/// One side of the recording as Mp3Recorder reads it: 16-bit mono at the encoder's rate, read from
/// a conversion of a device's RecordingBuffer. When the recorder moves to another device, the next
/// device's stream takes over in the same provider, so the writer reads on across reconnects.
/// </summary>
internal sealed class ConcatenatedWaveProvider : IWaveProvider
{
    private readonly object sync = new object();
    private IWaveProvider source;
    private RecordingBuffer buffer;
    private long position;
    private long switchPosition;
    private int switchCount;

    /// <param name="source">The 16-bit mono stream read out (the buffer itself when it is in that format already).</param>
    /// <param name="buffer">The buffer the source reads, which tells how much audio is waiting.</param>
    public ConcatenatedWaveProvider(IWaveProvider source, RecordingBuffer buffer)
    {
        this.source = source;
        this.buffer = buffer;
        WaveFormat = source.WaveFormat;
    }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] data, int offset, int count)
    {
        lock (sync)
        {
            int read = source.Read(data, offset, count);
            position += read;
            return read;
        }
    }

    /// <summary>Goes on with another device's stream; what the earlier buffer still held is dropped.</summary>
    internal void Switch(IWaveProvider nextSource, RecordingBuffer nextBuffer)
    {
        lock (sync)
        {
            source = nextSource;
            buffer = nextBuffer;
            switchPosition = position;
            switchCount++;
        }
    }

    /// <summary>The buffer's capacity: the most the writer may have to hold from this side at once.</summary>
    public TimeSpan GetBufferCapacity()
    {
        return buffer.BufferDuration;
    }

    /// <summary>The audio waiting to be read.</summary>
    public TimeSpan GetBufferedDuration()
    {
        return buffer.BufferedDuration;
    }

    /// <summary>The audio waiting to be read, in bytes of this provider's format (the count Read takes).</summary>
    public int GetBufferedByteCount()
    {
        return (int)(GetBufferedDuration().TotalSeconds * WaveFormat.SampleRate) * WaveFormat.BlockAlign;
    }

    /// <summary>How many times the stream moved to another device.</summary>
    public int GetSwitchCount()
    {
        return switchCount;
    }

    /// <summary>Where in the stream the last move to another device happened.</summary>
    public TimeSpan GetLastSwitchOffset()
    {
        return TimeSpan.FromSeconds((double)switchPosition / WaveFormat.AverageBytesPerSecond);
    }
}
