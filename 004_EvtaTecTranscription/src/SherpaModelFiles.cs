using System;
using System.Collections.Generic;
using System.IO;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// The files one offline recognizer needs, by the names the official sherpa-onnx releases use inside
    /// their archives. Kept free of any native types so it is testable without loading onnxruntime.
    /// </summary>
    public sealed class SherpaModelFiles
    {
        public SherpaModelKind Kind { get; }
        public string Directory { get; }

        /// <summary>Transducer parts; <c>null</c> for architectures that ship a single model file.</summary>
        public string Encoder { get; }
        public string Decoder { get; }
        public string Joiner { get; }

        /// <summary>Single-file model (SenseVoice); <c>null</c> for transducers.</summary>
        public string Model { get; }

        public string Tokens { get; }

        private SherpaModelFiles(
            SherpaModelKind kind, string directory, string encoder, string decoder, string joiner, string model, string tokens)
        {
            Kind = kind;
            Directory = directory;
            Encoder = encoder;
            Decoder = decoder;
            Joiner = joiner;
            Model = model;
            Tokens = tokens;
        }

        public static SherpaModelFiles NemoTransducer(string directory)
        {
            // These file names must match the files inside the release archive. A different file
            // name means the model counts as missing.
            return new SherpaModelFiles(
                SherpaModelKind.NemoTransducer, directory,
                Path.Combine(directory, "encoder.int8.onnx"),
                Path.Combine(directory, "decoder.int8.onnx"),
                Path.Combine(directory, "joiner.int8.onnx"),
                model: null,
                Path.Combine(directory, "tokens.txt"));
        }

        public static SherpaModelFiles SenseVoice(string directory)
        {
            return new SherpaModelFiles(
                SherpaModelKind.SenseVoice, directory,
                encoder: null, decoder: null, joiner: null,
                Path.Combine(directory, "model.int8.onnx"),
                Path.Combine(directory, "tokens.txt"));
        }

        /// <summary>Every file the model needs — the download/verify checklist.</summary>
        public IEnumerable<string> All()
        {
            // Order here sets which missing file FirstMissing reports first. Tokens are always
            // required.
            if (Encoder != null) yield return Encoder;
            if (Decoder != null) yield return Decoder;
            if (Joiner != null) yield return Joiner;
            if (Model != null) yield return Model;
            yield return Tokens;
        }

        /// <summary>
        /// Returns null when every file is present, so it can serve as a readiness check.
        /// </summary>
        public string FirstMissing()
        {
            foreach (var path in All()) if (!File.Exists(path)) return path;
            return null;
        }
    }
}
