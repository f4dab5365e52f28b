/*
 * Reads PCM-16 and IEEE-float-32 WAV files as floats in [-1, 1), either streamed through
 * WavSampleSource or loaded whole through ReadInterleaved, and writes mono PCM-16 WAV streams.
 * Both readers walk the RIFF chunks, take the format from "fmt ", find "data" and reject any other
 * encoding. WavSampleSource holds its FileStream open and counts the data bytes left, so callers
 * must dispose it.
 */
using System;
using System.IO;
namespace EvtaTec.Transcription.Audio
{
/// <summary>
/// For WavSampleSource, Read's count and return value are interleaved samples across all channels,
/// not frames.
/// </summary>
internal interface ISampleSource : IDisposable
{
int Channels { get; }
int SampleRate { get; }
long EstimatedFrames { get; }
int Read(float[] buffer, int offset, int count);
}
/// Streaming PCM-16/float-32 WAV reader: parses the RIFF chunks once at construction, then
/// converts samples on demand instead of decoding the whole file.
internal sealed class WavSampleSource : ISampleSource
{
private readonly FileStream _fs;
private readonly int _bytesPerSample;
private readonly bool _isFloat;
private long _dataRemaining;
/// <summary>
/// Scratch buffer reused across reads; it only grows, to the largest request seen.
/// </summary>
private byte[] _bytes = new byte[0];
public WavSampleSource(string path)
{
_fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
// If parsing throws, the stream is disposed before rethrowing, so a failed constructor leaves no
// open handle.
try
{
var br = new BinaryReader(_fs, System.Text.Encoding.ASCII);
if (new string(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF/WAV file: " + path);
br.ReadUInt32(); // overall size
if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file: " + path);
int audioFormat = 0, bits = 0;
long dataStart = -1, dataLen = 0;
while (_fs.Position + 8 <= _fs.Length)
{
var tag = new string(br.ReadChars(4));
uint size = br.ReadUInt32();
long chunkStart = _fs.Position;
if (tag == "fmt ")
{
audioFormat = br.ReadUInt16();
Channels = br.ReadUInt16();
SampleRate = (int)br.ReadUInt32();
br.ReadUInt32();
br.ReadUInt16();
bits = br.ReadUInt16();
}
else if (tag == "data")
{
dataStart = chunkStart;
// Clamped to the bytes actually present: a declared size of 1000 with 600 bytes left gives 600.
dataLen = Math.Min((long)size, _fs.Length - chunkStart);
}
// Setting Position to this value also skips any fmt extension bytes; an odd size of 7 advances 8.
long next = chunkStart + size + (size & 1u); // chunks are word-aligned
// Stops when a chunk claims more bytes than the file holds.
if (next > _fs.Length) break;
_fs.Position = next;
}
if (dataStart < 0 || Channels == 0 || SampleRate == 0) throw new InvalidDataException("Malformed WAV (missing fmt/data): " + path);
if (audioFormat == 1 && bits == 16) { _bytesPerSample = 2; _isFloat = false; }
else if (audioFormat == 3 && bits == 32) { _bytesPerSample = 4; _isFloat = true; }
else throw new NotSupportedException($"Unsupported WAV format (audioFormat={audioFormat}, bits={bits}). Expected PCM-16 or IEEE-float-32.");
// Rounds down to whole samples, so 1001 PCM-16 bytes become 1000.
_dataRemaining = (dataLen / _bytesPerSample) * _bytesPerSample;
// Leaves the stream at the data start, where Read begins.
_fs.Position = dataStart;
}
catch
{
_fs.Dispose();
throw;
}
}
public int Channels { get; }
public int SampleRate { get; }
/// <summary>
/// Based on remaining bytes, so it shrinks as Read consumes data; 64000 bytes of stereo PCM-16 give
/// 16000 frames.
/// </summary>
public long EstimatedFrames => Channels <= 0 ? 0 : (_dataRemaining / _bytesPerSample) / Channels;
public int Read(float[] buffer, int offset, int count)
{
// Multiplied as long to avoid overflow; 4096 PCM-16 samples request 8192 bytes, capped by what
// remains.
int want = (int)Math.Min((long)count * _bytesPerSample, _dataRemaining);
if (want <= 0) return 0;
if (_bytes.Length < want) _bytes = new byte[want];
int got = 0;
// FileStream.Read may return fewer bytes than asked, so it loops until full or end of file.
while (got < want)
{
int r = _fs.Read(_bytes, got, want - got);
if (r <= 0) break;
got += r;
}
got = (got / _bytesPerSample) * _bytesPerSample;
// A short read means the file ended early, so remaining drops to 0 and later reads return 0.
_dataRemaining = got < want ? 0 : _dataRemaining - got;
int samples = got / _bytesPerSample;
if (_isFloat)
{
// BlockCopy offsets are in bytes, hence offset * 4.
Buffer.BlockCopy(_bytes, 0, buffer, offset * 4, got);
}
else
{
for (int i = 0; i < samples; i++)
{
// Little-endian signed 16-bit; -32768 maps to -1 and 32767 to about 0.99997.
short s = (short)(_bytes[i * 2] | (_bytes[i * 2 + 1] << 8));
buffer[offset + i] = s / 32768f;
}
}
return samples;
}
public void Dispose() => _fs.Dispose();
}
/// <summary>PCM-16/float-32 WAV decoder and 16 kHz mono PCM-16 WAV encoder.</summary>
internal static class WavCodec
{
public static float[] ReadInterleaved(string path, out int channels, out int sampleRate)
{
using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
using (var br = new BinaryReader(fs))
{
if (new string(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF/WAV file: " + path);
br.ReadUInt32();
if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file: " + path);
int audioFormat = 0, bits = 0;
channels = 0; sampleRate = 0;
byte[] data = null;
while (fs.Position + 8 <= fs.Length)
{
var tag = new string(br.ReadChars(4));
uint size = br.ReadUInt32();
if (tag == "fmt ")
{
audioFormat = br.ReadUInt16();
channels = br.ReadUInt16();
sampleRate = (int)br.ReadUInt32();
br.ReadUInt32();
br.ReadUInt16();
bits = br.ReadUInt16();
int consumed = 16;
// Skips fmt extension bytes beyond the 16 read.
if (size > consumed) br.ReadBytes((int)(size - consumed));
}
else if (tag == "data")
{
// If several data chunks appear, the last one read is kept.
data = br.ReadBytes((int)size);
}
else
{
// Includes the pad byte, and continue bypasses the pad check below.
long skip = size + (size & 1u);
fs.Seek(skip, SeekOrigin.Current);
continue;
}
if ((size & 1u) == 1u && fs.Position < fs.Length) fs.Seek(1, SeekOrigin.Current);
}
if (data == null || channels == 0 || sampleRate == 0) throw new InvalidDataException("Malformed WAV (missing fmt/data): " + path);
return DecodeSamples(data, audioFormat, bits);
}
}
private static float[] DecodeSamples(byte[] data, int audioFormat, int bitsPerSample)
{
if (audioFormat == 1 && bitsPerSample == 16)
{
// A trailing odd byte is ignored.
int n = data.Length / 2;
var floats = new float[n];
for (int i = 0; i < n; i++)
{
short s = (short)(data[i * 2] | (data[i * 2 + 1] << 8));
floats[i] = s / 32768f;
}
return floats;
}
if (audioFormat == 3 && bitsPerSample == 32)
{
int n = data.Length / 4;
var floats = new float[n];
Buffer.BlockCopy(data, 0, floats, 0, n * 4);
return floats;
}
throw new NotSupportedException($"Unsupported WAV format (audioFormat={audioFormat}, bits={bitsPerSample}). Expected PCM-16 or IEEE-float-32.");
}
/// Encodes the samples as an in-memory 16 kHz mono PCM-16 WAV stream, clamped to [-1, 1].
public static MemoryStream CreateMono16kWavStream(float[] samples)
{
// Null yields a 44-byte, header-only WAV.
samples = samples ?? new float[0];
int dataBytes = samples.Length * 2;
var ms = new MemoryStream(44 + dataBytes);
using (var bw = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true))
{
int byteRate = SplitAudio.SampleRate * 2;
short blockAlign = 2;
bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
// RIFF size counts everything after these first 8 bytes.
bw.Write(36 + dataBytes);
bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
bw.Write(16); // fmt chunk size
bw.Write((short)1); // audioFormat = PCM
bw.Write((short)1); // channels
bw.Write(SplitAudio.SampleRate);
bw.Write(byteRate);
bw.Write(blockAlign);
bw.Write((short)16); // bitsPerSample
bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
bw.Write(dataBytes);
for (int i = 0; i < samples.Length; i++)
{
float v = samples[i];
// Clamped, then scaled by 32767 and truncated toward zero: 0.5 becomes 16383.
if (v > 1f) v = 1f;
else if (v < -1f) v = -1f;
bw.Write((short)(v * 32767f));
}
}
// Rewound so the caller reads from the start; leaveOpen keeps the stream usable after the writer
// is disposed.
ms.Position = 0;
return ms;
}
}
}
