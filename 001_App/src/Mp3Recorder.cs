/*
 * Records two audio sources into one MP3 file through an encoder, and can also write each source
 * to its own WAV file. StartWithStreams sets the sources and output, then Start opens the encoder
 * and WAV writers and launches a worker thread that runs Run. On each pass the worker pulls
 * buffered 16-bit samples from both sources and encodes them in encoder-sized chunks, either as a
 * stereo pair or as an averaged mono signal; it then reports progress and waits up to two seconds.
 * StopRecording clears the recording flag and wakes the worker, which drains what is buffered,
 * flushes the encoder and closes all writers.
 */
using AudioStreamer.Mp3;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal sealed class Mp3Recorder
{
	public delegate void ProgressHandler(object sender, ProgressEventArgs e);

	/// <summary>
	/// Cleared by StopRecording on another thread; volatile so the worker loop sees the change on
	/// its next pass.
	/// </summary>
	private volatile bool isRecording;

	/// <summary>
	/// Minimum gap of stopwatch time between two periodic rate logs.
	/// </summary>
	private static readonly TimeSpan StatsInterval = TimeSpan.FromSeconds(30.0);

	/// <summary>
	/// Set false by Start and back to true only at the end of Run's cleanup.
	/// </summary>
	private volatile bool isStopped = true;

	private Mp3Recorder.ProgressHandler progressHandler;

	private ConcatenatedWaveProvider firstSource;

	private ConcatenatedWaveProvider secondSource;

	/// <summary>
	/// Lets StopRecording cut short the worker's two-second wait between passes.
	/// </summary>
	private readonly AutoResetEvent wakeEvent = new AutoResetEvent(false);

	/// <summary>
	/// Every access locks on this object, because StopTimer and ResumeTimer can be called from
	/// threads other than the worker.
	/// </summary>
	private readonly Stopwatch stopwatch = new Stopwatch();

	/// <summary>
	/// Non-null once Start has run and never reset, so one instance can be started only once.
	/// </summary>
	private Thread workerThread;

	private EncoderSettings settings;

	private BinaryWriter outputWriter;

	private string firstWavePath;

	private string secondWavePath;

	private WaveFileWriter firstWaveWriter;

	private WaveFileWriter secondWaveWriter;

	/// <summary>
	/// Running totals of 16-bit samples read from each source, used by the rate logs and the final
	/// summaries.
	/// </summary>
	private long firstSamplesRead;

	private long secondSamplesRead;

	/// <summary>
	/// Samples consumed from a source beyond what it held, summed by TrackOverrun.
	/// </summary>
	private long firstOverrun;

	private long secondOverrun;

	private TimeSpan lastStatsTime = TimeSpan.Zero;

	private IntPtr encoderHandle = IntPtr.Zero;

	/// <summary>
	/// Filled by the encoder at init: the number of samples one EncodeChunk call takes from
	/// pcmBuffer.
	/// </summary>
	private uint samplesPerChunk;

	private uint mp3BufferSize;

	private short[] pcmBuffer;

	private byte[] mp3Buffer;

	public Mp3Recorder()
	{
	}

	/// <summary>
	/// Combines the handler in without a lock: if another thread changed the field between the read
	/// and CompareExchange, the returned value differs from previous and the loop retries with it.
	/// </summary>
	public void AddProgressHandler(Mp3Recorder.ProgressHandler handler)
	{
		Mp3Recorder.ProgressHandler current = this.progressHandler;
		Mp3Recorder.ProgressHandler previous;
		do
		{
			previous = current;
			Mp3Recorder.ProgressHandler combined = (Mp3Recorder.ProgressHandler)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref this.progressHandler, combined, previous);
		}
		while ((object)current != (object)previous);
	}

	/// <summary>
	/// Uses the same compare-and-swap retry as AddProgressHandler; removing a handler that isn't in
	/// the chain leaves it unchanged.
	/// </summary>
	public void RemoveProgressHandler(Mp3Recorder.ProgressHandler handler)
	{
		Mp3Recorder.ProgressHandler current = this.progressHandler;
		Mp3Recorder.ProgressHandler previous;
		do
		{
			previous = current;
			Mp3Recorder.ProgressHandler remaining = (Mp3Recorder.ProgressHandler)Delegate.Remove(previous, handler);
			current = Interlocked.CompareExchange(ref this.progressHandler, remaining, previous);
		}
		while ((object)current != (object)previous);
	}

	private void OpenWaveWriters()
	{
		// Separate wave copies are written only when the WriteWaveCopies setting is on, and then one
		// file is written per source in that source's own format.
		if (this.settings.WriteWaveCopies)
		{
			this.firstWaveWriter = new WaveFileWriter(this.firstWavePath, this.firstSource.WaveFormat);
			this.secondWaveWriter = new WaveFileWriter(this.secondWavePath, this.secondSource.WaveFormat);
		}
	}

	/// <summary>
	/// Needs the sources and output writer already set, as StartWithStreams does, because
	/// InitEncoder reads the second source's rate and closes the output writer on failure; with
	/// WriteWaveCopies on, SetOutputPaths must have set both paths.
	/// </summary>
	internal void Start(EncoderSettings encoderSettings)
	{
		if (this.workerThread != null)
		{
			throw new InvalidOperationException(StringLookup.ape(-666962669));
		}
		this.settings = encoderSettings;
		this.InitEncoder();
		try
		{
			this.OpenWaveWriters();
		}
		catch
		{
			// Closes what InitEncoder and the first wave writer opened, so nothing is left open
			// when Start throws.
			this.firstWaveWriter?.Close();
			LameNative.CloseStream(this.encoderHandle);
			this.outputWriter.Close();
			throw;
		}
		// The flags are set before the thread starts, so the first loop pass already sees
		// recording on.
		this.isRecording = true;
		this.isStopped = false;
		this.stopwatch.Start();
		this.workerThread = new Thread(this.Run);
		this.workerThread.Start();
	}

	/// <summary>
	/// The output stream is wrapped here and later closed either by Run's cleanup or by a failed
	/// start.
	/// </summary>
	internal void StartWithStreams(EncoderSettings encoderSettings, ConcatenatedWaveProvider first, ConcatenatedWaveProvider second, FileStream output)
	{
		this.firstSource = first;
		this.secondSource = second;
		this.outputWriter = new BinaryWriter(output);
		DiagnosticLog.LogFormat(StringLookup.ape(-666962621), new object[] { output.Name });
		this.Start(encoderSettings);
	}

	/// <summary>
	/// Example: a source holding 1000 samples from which 1152 were consumed adds 152 to its
	/// overrun.
	/// </summary>
	private void TrackOverrun(int firstCount, int secondCount, int firstConsumed, int secondConsumed)
	{
		if (firstConsumed > firstCount)
		{
			this.firstOverrun += firstConsumed - firstCount;
		}
		if (secondConsumed > secondCount)
		{
			this.secondOverrun += secondConsumed - secondCount;
		}
	}

	/// <summary>
	/// Converts sample counts to seconds at the source's rate; e.g. 2,646,000 samples at 44100 Hz
	/// is 60 s, which over 60 s elapsed gives a ratio of 1.0. The ratio is 0 when no time has
	/// elapsed, rather than dividing by zero.
	/// </summary>
	private void LogSummary(string label, long samplesRead, long overrun, ConcatenatedWaveProvider source)
	{
		int sampleRate = source.WaveFormat.SampleRate;
		double audioSeconds = (double)samplesRead / sampleRate;
		double overrunSeconds = (double)overrun / sampleRate;
		double elapsedSeconds = this.GetElapsed().TotalSeconds;
		double ratio = (elapsedSeconds > 0 ? audioSeconds / elapsedSeconds : 0);
		DiagnosticLog.LogFormat(StringLookup.ape(-666962034), new object[] { label, audioSeconds, elapsedSeconds, ratio, overrunSeconds, source.GetSwitchCount(), source.GetLastSwitchOffset().TotalSeconds });
	}

	private void LogRate(string label, long samplesRead, int sampleRate)
	{
		double audioSeconds = (double)samplesRead / sampleRate;
		double totalSeconds = this.GetElapsed().TotalSeconds;
		double ratio = (totalSeconds > 0 ? audioSeconds / totalSeconds : 0);
		DiagnosticLog.LogFormat(StringLookup.ape(-666962085), new object[] { label, audioSeconds, totalSeconds, ratio });
	}

	/// <summary>
	/// count is in bytes; both files receive that many bytes from the start of their buffers.
	/// </summary>
	private void WriteWaveData(WaveBuffer firstBuffer, WaveBuffer secondBuffer, int count)
	{
		if (this.settings.WriteWaveCopies)
		{
			this.firstWaveWriter.Write(firstBuffer, 0, count);
			this.secondWaveWriter.Write(secondBuffer, 0, count);
		}
	}

	/// <summary>
	/// Worker entry point. An exception from the loop is logged, not rethrown. Cleanup then runs in
	/// a fixed order: stop the timer, log the summaries, flush and close the encoder, then flush
	/// and close each writer. Each step has its own try, so one failure doesn't skip the rest.
	/// </summary>
	private void Run()
	{
		try
		{
			this.ProcessAudio();
		}
		catch (Exception exception)
		{
			DiagnosticLog.LogWarning(StringLookup.ape(-666962539), new object[] { exception });
		}
		finally
		{
			DiagnosticLog.LogFormat(StringLookup.ape(-666962463), new object[0]);
			// Stopping the timer first freezes elapsed time, so both summaries use the same span.
			this.StopTimer();
			this.LogSummary(StringLookup.ape(-666964578), this.firstSamplesRead, this.firstOverrun, this.firstSource);
			this.LogSummary(StringLookup.ape(-666964576), this.secondSamplesRead, this.secondOverrun, this.secondSource);
			try
			{
				this.FlushEncoder();
			}
			catch (Exception exception)
			{
				DiagnosticLog.LogWarning(StringLookup.ape(-666962881), new object[] { exception });
			}
			try
			{
				this.firstWaveWriter?.Flush();
				this.firstWaveWriter?.Close();
			}
			catch (Exception exception)
			{
				DiagnosticLog.LogWarning(StringLookup.ape(-666962930), new object[] { exception });
			}
			try
			{
				this.secondWaveWriter?.Flush();
				this.secondWaveWriter?.Close();
			}
			catch (Exception exception)
			{
				DiagnosticLog.LogWarning(StringLookup.ape(-666962860), new object[] { exception });
			}
			try
			{
				this.outputWriter.Flush();
				this.outputWriter.Close();
			}
			catch (Exception exception)
			{
				DiagnosticLog.LogWarning(StringLookup.ape(-666962798), new object[] { exception });
			}
			this.isStopped = true;
			DiagnosticLog.LogFormat(StringLookup.ape(-666962716), new object[0]);
		}
	}

	private void ProcessAudio()
	{
		double firstBytesPerSecond = this.firstSource.WaveFormat.AverageBytesPerSecond;
		// Each buffer holds as many bytes as the source's buffer capacity at its byte rate.
		// Reads are clamped to this size below, so it is never grown.
		byte[] firstBytes = new byte[(int)(firstBytesPerSecond * this.firstSource.GetBufferCapacity().TotalSeconds)];
		double secondBytesPerSecond = this.secondSource.WaveFormat.AverageBytesPerSecond;
		byte[] secondBytes = new byte[(int)(secondBytesPerSecond * this.secondSource.GetBufferCapacity().TotalSeconds)];
		WaveBuffer firstBuffer = new WaveBuffer(firstBytes);
		WaveBuffer secondBuffer = new WaveBuffer(secondBytes);
		// Counts of 16-bit samples held at the front of each byte buffer; they carry across passes
		// and are updated by the encode methods.
		int firstCount = 0;
		int secondCount = 0;
		while (true)
		{
			double firstMilliseconds = this.firstSource.GetBufferedDuration().TotalMilliseconds;
			// Reading is driven by whichever source has more audio buffered.
			int availableMilliseconds = (int)Math.Max(firstMilliseconds, this.secondSource.GetBufferedDuration().TotalMilliseconds);
			int firstBytesToRead = 0;
			int secondBytesToRead = 0;
			bool isLast = false;
			// Once recording stops, this pass takes everything buffered from both sources and is
			// the final one.
			if (!this.isRecording)
			{
				firstBytesToRead = this.firstSource.GetBufferedByteCount();
				secondBytesToRead = this.secondSource.GetBufferedByteCount();
				isLast = true;
			}
			else if (availableMilliseconds > 2000)
			{
				// With more than 2 s buffered, all but 1000 ms is read at two bytes per sample;
				// e.g. 3000 ms at 44100 Hz gives 2000 * 44100 / 1000 * 2 = 176400 bytes. A source
				// with nothing buffered reads nothing, and otherwise both read the first source's
				// byte count. At 2 s or less, nothing is read this pass.
				if (this.firstSource.GetBufferedDuration().TotalMilliseconds <= 0)
				{
					secondBytesToRead = (availableMilliseconds - 1000) * this.secondSource.WaveFormat.SampleRate / 1000 * 2;
					firstBytesToRead = 0;
				}
				else
				{
					if (this.secondSource.GetBufferedDuration().TotalMilliseconds <= 0)
					{
						secondBytesToRead = 0;
						firstBytesToRead = (availableMilliseconds - 1000) * this.firstSource.WaveFormat.SampleRate / 1000 * 2;
					}
					else
					{
						firstBytesToRead = (availableMilliseconds - 1000) * this.firstSource.WaveFormat.SampleRate / 1000 * 2;
						secondBytesToRead = firstBytesToRead;
					}
				}
			}
			// Caps each read at the free space after the samples already held (count * 2 bytes),
			// so the fixed buffers never overflow.
			firstBytesToRead = Math.Min(firstBytesToRead, firstBytes.Length - (firstCount * 2));
			secondBytesToRead = Math.Min(secondBytesToRead, secondBytes.Length - (secondCount * 2));
			int firstRead = 0;
			try
			{
				// Appends after the held samples, halving the bytes read into samples; a failed
				// read is logged and counts as zero, and the loop keeps running.
				firstRead = this.firstSource.Read(firstBytes, firstCount * 2, firstBytesToRead) / 2;
				firstCount += firstRead;
			}
			catch (Exception exception)
			{
				DiagnosticLog.LogWarning(StringLookup.ape(-666962115), new object[] { exception });
			}
			int secondRead = 0;
			try
			{
				secondRead = this.secondSource.Read(secondBytes, secondCount * 2, secondBytesToRead) / 2;
				secondCount += secondRead;
			}
			catch (Exception exception)
			{
				DiagnosticLog.LogWarning(StringLookup.ape(-666962162), new object[] { exception });
			}
			this.firstSamplesRead += firstRead;
			this.secondSamplesRead += secondRead;
			// Encoding waits until either source holds more than one encoder chunk; the Mode
			// setting picks interleaved stereo or averaged mono.
			if (firstCount > this.samplesPerChunk || secondCount > this.samplesPerChunk)
			{
				if (this.settings.Mode != AudioStreamer.Mp3.MpegMode.MONO)
				{
					this.EncodeStereo(firstBytes, secondBytes, firstBuffer, secondBuffer, ref firstCount, ref secondCount);
				}
				else
				{
					this.EncodeMono(firstBytes, secondBytes, firstBuffer, secondBuffer, ref firstCount, ref secondCount);
				}
			}
			// On the last pass the loop ends right after encoding, with no rate log, progress
			// report or wait.
			if (isLast)
			{
				break;
			}
			this.LogRatesPeriodically();
			// Read once, so a handler removed on another thread cannot leave a null to call.
			Mp3Recorder.ProgressHandler handler = this.progressHandler;
			if (handler != null)
			{
				handler(this, new ProgressEventArgs()
				{
					Total = firstRead + secondRead
				});
			}
			// Waits up to 2 s, or less if StopRecording signals the event.
			this.wakeEvent.WaitOne(2000);
		}
	}

	/// <summary>
	/// Encodes the two sources as left and right channels. Each chunk takes half a chunk from each
	/// source, so processed and available count interleaved samples, twice the per-source count. At
	/// two bytes per sample, processed also equals the bytes taken from each source, which is why
	/// it goes to the WAV writers unchanged.
	/// </summary>
	private void EncodeStereo(byte[] firstBytes, byte[] secondBytes, WaveBuffer firstBuffer, WaveBuffer secondBuffer, ref int firstCount, ref int secondCount)
	{
		int processed = 0;
		int firstOffset = 0;
		int secondOffset = 0;
		int available = SampleMixer.ZeroTrailingSamples(firstBytes, secondBytes, firstCount, secondCount) * 2;
		short[] firstSamples = firstBuffer.ShortBuffer;
		short[] secondSamples = secondBuffer.ShortBuffer;
		short[] pcm = this.pcmBuffer;
		int halfChunk = (int)this.samplesPerChunk / 2;
		// Example with samplesPerChunk 1152 and 2000 samples per source (available 4000): chunks
		// start at 0, 1152 and 2304, and 3456 + 1152 is not below 4000, so 1728 samples per source
		// are consumed and 272 stay buffered.
		while (processed + this.samplesPerChunk < available)
		{
			SampleMixer.InterleaveSamples(firstSamples, firstOffset, secondSamples, secondOffset, pcm, 0, halfChunk);
			firstOffset += halfChunk;
			secondOffset += halfChunk;
			this.EncodeChunk();
			processed += (int)this.samplesPerChunk;
		}
		if (this.settings.WriteWaveCopies)
		{
			this.WriteWaveData(firstBuffer, secondBuffer, processed);
		}
		this.TrackOverrun(firstCount, secondCount, firstOffset, secondOffset);
		// ShiftBuffers receives the consumed offsets and updates both counts by ref for the next
		// pass.
		SampleMixer.ShiftBuffers(firstBytes, secondBytes, ref firstCount, ref secondCount, firstOffset, secondOffset);
	}

	/// <summary>
	/// Each chunk averages samplesPerChunk samples from each source into one mono chunk, so
	/// processed counts per-source samples. Example: with 2000 held and a chunk of 1152, one chunk
	/// is encoded and 848 samples remain.
	/// </summary>
	private void EncodeMono(byte[] firstBytes, byte[] secondBytes, WaveBuffer firstBuffer, WaveBuffer secondBuffer, ref int firstCount, ref int secondCount)
	{
		int processed = 0;
		int firstOffset = 0;
		int secondOffset = 0;
		int available = SampleMixer.ZeroTrailingSamples(firstBytes, secondBytes, firstCount, secondCount);
		short[] firstSamples = firstBuffer.ShortBuffer;
		short[] secondSamples = secondBuffer.ShortBuffer;
		short[] pcm = this.pcmBuffer;
		while (processed + this.samplesPerChunk < available)
		{
			SampleMixer.AverageSamples(firstSamples, firstOffset, secondSamples, secondOffset, pcm, 0, (int)this.samplesPerChunk);
			firstOffset += (int)this.samplesPerChunk;
			secondOffset += (int)this.samplesPerChunk;
			this.EncodeChunk();
			processed += (int)this.samplesPerChunk;
		}
		if (this.settings.WriteWaveCopies)
		{
			// processed counts the samples of each source; the WAV writers take bytes.
			this.WriteWaveData(firstBuffer, secondBuffer, processed * 2);
		}
		this.TrackOverrun(firstCount, secondCount, firstOffset, secondOffset);
		SampleMixer.ShiftBuffers(firstBytes, secondBytes, ref firstCount, ref secondCount, firstOffset, secondOffset);
	}

	/// <summary>
	/// Logs at most once per StatsInterval of stopwatch time, which excludes any span while the
	/// timer was stopped.
	/// </summary>
	private void LogRatesPeriodically()
	{
		TimeSpan elapsed = this.GetElapsed();
		if (elapsed - this.lastStatsTime < Mp3Recorder.StatsInterval)
		{
			return;
		}
		this.lastStatsTime = elapsed;
		this.LogRate(StringLookup.ape(-666964578), this.firstSamplesRead, this.firstSource.WaveFormat.SampleRate);
		this.LogRate(StringLookup.ape(-666964576), this.secondSamplesRead, this.secondSource.WaveFormat.SampleRate);
	}

	private TimeSpan GetElapsed()
	{
		lock (this.stopwatch)
		{
			return this.stopwatch.Elapsed;
		}
	}

	/// <summary>
	/// Encodes the full pcmBuffer of samplesPerChunk samples. A non-zero result throws, which ends
	/// Run's loop and starts cleanup. When written is zero nothing is appended to the output.
	/// </summary>
	private void EncodeChunk()
	{
		uint written = 0;
		uint result = LameNative.EncodeChunk(this.encoderHandle, this.samplesPerChunk, this.pcmBuffer, this.mp3Buffer, ref written);
		if (result != 0)
		{
			throw new ApplicationException(string.Format(StringLookup.ape(-666962305), result));
		}
		if (written > 0)
		{
			this.outputWriter.Write(this.mp3Buffer, 0, (int)written);
		}
	}

	/// <summary>
	/// Remaining encoder bytes are written only when the call returns 0; the stream handle is
	/// closed even if that call throws.
	/// </summary>
	private void FlushEncoder()
	{
		uint written = 0;
		try
		{
			uint result = LameNative.DeinitStream(this.encoderHandle, this.mp3Buffer, ref written);
			if (result == 0 && written > 0)
			{
				this.outputWriter.Write(this.mp3Buffer, 0, (int)written);
			}
		}
		finally
		{
			LameNative.CloseStream(this.encoderHandle);
		}
	}

	/// <summary>
	/// The input header always describes 16-bit, two-channel audio at the second source's sample
	/// rate, whatever Mode is set; the settings fill in the rest. The encoder reports its chunk
	/// size and output buffer size, which then size pcmBuffer and mp3Buffer. On any failure the
	/// output writer is closed before rethrowing.
	/// </summary>
	private void InitEncoder()
	{
		BE_CONFIG config = new BE_CONFIG(new WaveFormatHeader(this.secondSource.WaveFormat.SampleRate, 16, 2));
		config.format.lhv1.dwSampleRate = (uint)this.secondSource.WaveFormat.SampleRate;
		config.format.lhv1.dwBitrate = (uint)this.settings.Bitrate;
		config.format.lhv1.dwReSampleRate = (uint)this.settings.SampleRate;
		config.format.lhv1.nMode = this.settings.Mode;
		config.format.lhv1.nQuality = (ushort)this.settings.Quality;
		config.format.lhv1.bCRC = (this.settings.Crc ? 1 : 0);
		config.format.lhv1.bCopyright = (this.settings.CopyrightFlag ? 1 : 0);
		config.format.lhv1.bEnableVBR = (this.settings.EnableVbr ? 1 : 0);
		config.format.lhv1.dwMpegVersion = (uint)this.settings.MpegVersion;
		config.format.lhv1.bNoRes = (this.settings.NoBitReservoir ? 1 : 0);
		config.format.lhv1.bOriginal = (this.settings.OriginalFlag ? 1 : 0);
		config.format.lhv1.nPreset = this.settings.Preset;
		config.format.lhv1.bPrivate = (this.settings.PrivateFlag ? 1 : 0);
		config.format.lhv1.bStrictIso = (this.settings.StrictIso ? 1 : 0);
		config.format.lhv1.nVbrMethod = this.settings.VbrMode;
		config.format.lhv1.nVBRQuality = this.settings.VbrQuality;
		config.format.lhv1.bWriteVBRHeader = (this.settings.WriteVbrHeader ? 1 : 0);
		try
		{
			uint result = LameNative.InitStream(config, ref this.samplesPerChunk, ref this.mp3BufferSize, ref this.encoderHandle);
			if (result != 0)
			{
				throw new ApplicationException(string.Format(StringLookup.ape(-666962242), result));
			}
			this.pcmBuffer = new short[this.samplesPerChunk];
			this.mp3Buffer = new byte[this.mp3BufferSize];
		}
		catch
		{
			this.outputWriter.Close();
			throw;
		}
	}

	internal void StopTimer()
	{
		lock (this.stopwatch)
		{
			this.stopwatch.Stop();
		}
	}

	/// <summary>
	/// Restarts only while recording, so the timer stays stopped once recording has ended.
	/// </summary>
	internal void ResumeTimer()
	{
		lock (this.stopwatch)
		{
			if (this.isRecording)
			{
				this.stopwatch.Start();
			}
		}
	}

	/// <summary>
	/// Setting the event wakes the worker at once for its final draining pass. Then waits up to 15
	/// s for the thread, and only logs a warning if it is still running.
	/// </summary>
	internal void StopRecording()
	{
		this.isRecording = false;
		this.wakeEvent.Set();
		Thread thread = this.workerThread;
		if (thread != null && thread.IsAlive && !thread.Join(TimeSpan.FromSeconds(15)))
		{
			DiagnosticLog.LogWarning(StringLookup.ape(-666962184), new object[0]);
		}
	}

	/// <summary>
	/// Paths for the two WAV copies; Start uses them only when WriteWaveCopies is on, so set them
	/// before Start.
	/// </summary>
	internal void SetOutputPaths(string firstPath, string secondPath)
	{
		this.firstWavePath = firstPath;
		this.secondWavePath = secondPath;
	}
}
