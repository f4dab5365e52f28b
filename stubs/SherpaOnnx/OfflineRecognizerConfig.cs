// Stand-in for the sherpa-onnx package's recognizer settings: the package is not served. Only
// the settings SherpaTranscriber fills.
namespace SherpaOnnx
{
    public sealed class OfflineRecognizerConfig
    {
        public OfflineModelConfig ModelConfig { get; set; } = new OfflineModelConfig();
    }

    public sealed class OfflineModelConfig
    {
        public OfflineTransducerModelConfig Transducer { get; set; } = new OfflineTransducerModelConfig();
        public OfflineSenseVoiceModelConfig SenseVoice { get; set; } = new OfflineSenseVoiceModelConfig();
        public string Tokens { get; set; }
        public int NumThreads { get; set; }
        public string ModelType { get; set; }
    }

    public sealed class OfflineTransducerModelConfig
    {
        public string Encoder { get; set; }
        public string Decoder { get; set; }
        public string Joiner { get; set; }
    }

    public sealed class OfflineSenseVoiceModelConfig
    {
        public string Model { get; set; }
        public string Language { get; set; }
        public int UseInverseTextNormalization { get; set; }
    }
}
