// Stand-in for the sherpa-onnx package's VersionInfo: the package and its native engine are not
// served, so there is no engine version to report.
namespace SherpaOnnx
{
    public static class VersionInfo
    {
        public static string Version => "not available (stand-in)";
        public static string OnnxruntimeVersion => "not available (stand-in)";
    }
}
