// Stand-in for the sherpa-onnx package's offline recognizer: the package and its native engine
// are not served, so the recognizer cannot be built and says so.
using System;

namespace SherpaOnnx
{
    public sealed class OfflineRecognizer : IDisposable
    {
        public OfflineRecognizer(OfflineRecognizerConfig config)
        {
            throw new NotSupportedException(
                "The sherpa-onnx speech engine is not available in this build. Please choose a Whisper model in Transcription settings.");
        }

        public OfflineStream CreateStream() => new OfflineStream();

        public void Decode(OfflineStream stream) { }

        public void Dispose() { }
    }

    public sealed class OfflineStream : IDisposable
    {
        public OfflineRecognizerResult Result { get; } = new OfflineRecognizerResult();

        public void AcceptWaveform(int sampleRate, float[] samples) { }

        public void Dispose() { }
    }

    public sealed class OfflineRecognizerResult
    {
        public string Text { get; set; } = "";
        public string[] Tokens { get; set; } = new string[0];
        public float[] Timestamps { get; set; } = new float[0];
        public float[] Durations { get; set; } = new float[0];
    }
}
