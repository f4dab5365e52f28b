using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Every model the app can download, one entry per file on the server. An entry names the speech
    /// engine that reads it, which decides the engine the transcription window constructs.
    /// </summary>
    public static class WhisperModels
    {
        /// <summary>What one file in the archive must weigh once unpacked. The exact size is what proves
        /// the file was unpacked to the end.</summary>
        public sealed class ModelFile
        {
            public string Name { get; internal set; }
            public long Bytes { get; internal set; }
        }

        /// <summary>The languages the Parakeet model can recognise.</summary>
        public static readonly IReadOnlyCollection<string> ParakeetLanguages = new string[] {
            "bg", "hr", "cs", "da", "nl", "en", "et", "fi", "fr", "de",
            "el", "hu", "it", "lv", "lt", "mt", "pl", "pt", "ro", "sk",
            "sl", "es", "sv", "ru", "uk",
        };

        public static readonly IReadOnlyCollection<string> SenseVoiceLanguages = new string[] {
            "zh", "yue", "en",
        };

        /// <summary>
        /// The order is the order the models are offered in; Get, TryParse and IdOf take the first
        /// match by type or id.
        /// </summary>
        public static readonly IReadOnlyList<ModelInfo> All = new ModelInfo[]
        {
            new ModelInfo
            {
                Type = GgmlModelType.Base, Id = "base", FileName = "ggml-base.bin",
                ApproxMegabytes = 142, ApproxRamMegabytes = 500,
                Description = "Fastest, basic accuracy, all languages",
            },
            new ModelInfo
            {
                Type = GgmlModelType.Small, Id = "small", FileName = "ggml-small.bin",
                ApproxMegabytes = 466, ApproxRamMegabytes = 1200,
                Description = "Better than base, light on CPU, all languages",
            },
            new ModelInfo
            {
                Type = GgmlModelType.LargeV3Turbo, Id = "large-v3-turbo",
                // The server offers the q8_0 build; the older local name is recognised too, so models
                // already in the models directory are not downloaded again.
                FileName = "ggml-large-v3-turbo-q8_0.bin",
                LocalFileNames = new[] { "ggml-large-v3-turbo.bin", "ggml-large-v3-turbo-q8_0.bin" },
                ApproxMegabytes = 834, ApproxRamMegabytes = 2000,
                Description = "Best accuracy, all languages, slower on older PCs",
                Needs64BitProcess = true,
            },
            new ModelInfo
            {
                // Parakeet TDT 0.6B v3 (int8).
                Type = GgmlModelType.ParakeetV3, Id = "parakeet-v3",
                FileName = "parakeet-tdt-0.6b-v3-int8.zip",
                DownloadBytes = 478123854, Folder = "parakeet-tdt-0.6b-v3-int8",
                Engine = TranscriptionEngine.Sherpa, SherpaKind = SherpaModelKind.NemoTransducer,
                UnpackedFiles = new[] {
                    new ModelFile { Name = "encoder.int8.onnx", Bytes = 652184281 },
                    new ModelFile { Name = "decoder.int8.onnx", Bytes = 11845275 },
                    new ModelFile { Name = "joiner.int8.onnx", Bytes = 6355277 },
                    new ModelFile { Name = "tokens.txt", Bytes = 93939 },
                },
                Languages = ParakeetLanguages,
                ApproxMegabytes = 456, ApproxRamMegabytes = 1500,
                Description = "Fast and accurate for 25 European languages",
                Needs64BitProcess = true,
            },
            new ModelInfo
            {
                // SenseVoice (int8), unpacked into its own folder.
                Type = GgmlModelType.SenseVoice, Id = "sensevoice",
                FileName = "sense-voice-2024-07-17-int8.zip",
                DownloadBytes = 160304482, Folder = "sense-voice-2024-07-17-int8",
                Engine = TranscriptionEngine.Sherpa, SherpaKind = SherpaModelKind.SenseVoice,
                UnpackedFiles = new[] {
                    new ModelFile { Name = "model.int8.onnx", Bytes = 239233841 },
                    new ModelFile { Name = "tokens.txt", Bytes = 315894 },
                },
                Languages = SenseVoiceLanguages,
                ApproxMegabytes = 153, ApproxRamMegabytes = 800,
                Description = "Fast for Chinese, Cantonese and English",
                Needs64BitProcess = true,
            },
        };

        public static ModelInfo Get(GgmlModelType type)
        {
            foreach (ModelInfo info in All)
            {
                if (info.Type == type)
                    return info;
            }
            return null;
        }

        public static bool AnyModelDownloaded(string modelDirectory)
        {
            foreach (ModelInfo info in All)
            {
                if (info.IsDownloaded(modelDirectory))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// On failure the out value is Base, so a caller that ignores the result still gets a
        /// usable type.
        /// </summary>
        public static bool TryParse(string id, out GgmlModelType type)
        {
            foreach (ModelInfo info in All)
            {
                if (string.Equals(info.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    type = info.Type;
                    return true;
                }
            }
            type = GgmlModelType.Base;
            return false;
        }

        public static string IdOf(GgmlModelType type)
        {
            foreach (ModelInfo info in All)
            {
                if (info.Type == type)
                    return info.Id;
            }
            // Returned for a type absent from the manifest, keeping the id in step with the Base
            // fallback of TryParse.
            return "base";
        }

        /// <summary>Which process this one is, for ruling the big models out of reach of a 32-bit one.</summary>
        internal static Func<bool> Is64BitProcess = () => Environment.Is64BitProcess;

        public sealed class ModelInfo
        {
            public GgmlModelType Type { get; internal set; }
            public string Id { get; internal set; }
            public string FileName { get; internal set; }

            /// <summary>
            /// The size of the download in bytes: the bytes are checked as they arrive, and a transfer
            /// that stops short is not mistaken for a finished model. Zero where the size is not known.
            /// </summary>
            public long DownloadBytes { get; internal set; }

            /// <summary>
            /// Other local names this model went by, tried in order instead of <see cref="FileName"/> -
            /// for a model renamed on the server whose earlier copies are still on users' machines.
            /// </summary>
            public IReadOnlyList<string> LocalFileNames { get; internal set; }

            /// <summary>The files an archive must unpack to, by name and exact size.</summary>
            public IReadOnlyList<ModelFile> UnpackedFiles { get; internal set; }

            /// <summary>About how many megabytes of disk the model takes. A suggestion for the UI, not a
            /// check.</summary>
            public int ApproxMegabytes { get; internal set; }

            /// <summary>About how much working memory it needs, in megabytes. The machine must have twice
            /// this before the model is offered.</summary>
            public int ApproxRamMegabytes { get; internal set; }

            public string Description { get; internal set; }

            /// <summary>The engine that reads this model, and for the Sherpa engine which decoder loads
            /// it.</summary>
            public TranscriptionEngine Engine { get; internal set; }
            public SherpaModelKind? SherpaKind { get; internal set; }

            /// <summary>The directory the archive unpacks into. A Sherpa model is made of several files,
            /// so the model is a folder, not a file.</summary>
            public string Folder { get; internal set; }

            /// <summary>The languages this model can recognise. Null means every language.</summary>
            public IReadOnlyCollection<string> Languages { get; internal set; }

            /// <summary>The model can only be loaded in a 64-bit process.</summary>
            public bool Needs64BitProcess { get; internal set; }

            public bool IsSupportedInThisProcess
            {
                get { return !Needs64BitProcess || Is64BitProcess(); }
            }

            public string UnsupportedReason
            {
                get
                {
                    return IsSupportedInThisProcess
                        ? null
                        : "The " + Id + " model needs 64-bit Windows. Please choose the small model in Transcription settings.";
                }
            }

            /// <summary>
            /// Whether the model's working memory fits the machine at all. A model that does not fit must
            /// never be offered, so that the user does not choose it and then run out of memory.
            ///
            /// A machine that does not know its RAM (0) is not ruled out.
            /// </summary>
            public bool FitsInMemory(long totalRamMegabytes)
            {
                // Example: a model needing 1500 MB is offered only on machines with at least 3000
                // MB; 0 or less means the size is unknown.
                return totalRamMegabytes <= 0 || totalRamMegabytes >= ApproxRamMegabytes * 2L;
            }

            /// <summary>Whether the model covers all of these language codes. A model with no list
            /// (Whisper's) is assumed to cover everything; one with a list only its own.</summary>
            public bool Covers(IEnumerable<string> languages)
            {
                // A null request list also counts as covered.
                return Languages == null || languages == null
                    || languages.All(l => Languages.Contains(l, StringComparer.OrdinalIgnoreCase));
            }

            public string Label
            {
                get
                {
                    // Decimal thousands, not 1024. Example: 834 gives "834 MB"; 1200 would give
                    // "1.2 GB".
                    string size = ApproxMegabytes >= 1000
                        ? string.Format("{0:0.#} GB", ApproxMegabytes / 1000.0)
                        : string.Format("{0} MB", ApproxMegabytes);
                    return Id + " — ~" + size + " — " + Description;
                }
            }

            /// <summary>The files a Sherpa model is made of, or null for a file-per-model engine.</summary>
            public SherpaModelFiles SherpaFiles(string modelDirectory)
            {
                if (!SherpaKind.HasValue)
                {
                    return null;
                }
                string folder = Path.Combine(modelDirectory, Folder);
                // Any kind but SenseVoice is loaded as a NeMo transducer.
                return SherpaKind != SherpaModelKind.SenseVoice
                    ? SherpaModelFiles.NemoTransducer(folder)
                    : SherpaModelFiles.SenseVoice(folder);
            }

            public bool IsZip
            {
                // Every Sherpa model ships as an archive; every other engine as a single file.
                get { return Engine == TranscriptionEngine.Sherpa; }
            }

            /// <summary>Where this model's usable files live - the single file, or the unpacked folder
            /// for a Sherpa model - or null when it still has to be downloaded.</summary>
            public string LocalPath(string modelDirectory)
            {
                if (IsZip)
                {
                    // Completeness is the whole folder, not its presence: a crashed unpack would otherwise
                    // read as downloaded and fail on load.
                    if (FirstIncompleteFile(modelDirectory) != null)
                    {
                        return null;
                    }
                    return Path.Combine(modelDirectory, Folder);
                }

                foreach (string name in LocalFileNames ?? new[] { FileName })
                {
                    string path = Path.Combine(modelDirectory, name);
                    // A file of 1 MiB or less is taken to be a broken download and ignored.
                    if (File.Exists(path) && new FileInfo(path).Length > 1024L * 1024L)
                    {
                        return path;
                    }
                }
                return null;
            }

            /// <summary>The first expected file that is absent or the wrong size, or null when the whole
            /// archive has unpacked.</summary>
            public string FirstIncompleteFile(string modelDirectory)
            {
                if (UnpackedFiles == null)
                {
                    // An archive model with no file list counts as complete, so LocalPath returns
                    // its folder without checking it exists.
                    return null;
                }
                string folder = Path.Combine(modelDirectory, Folder);
                foreach (ModelFile file in UnpackedFiles)
                {
                    string path = Path.Combine(folder, file.Name);
                    if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes)
                    {
                        return path;
                    }
                }
                return null;
            }

            /// <summary>Whether the model is on disk, in full.</summary>
            public bool IsDownloaded(string modelDirectory)
            {
                return LocalPath(modelDirectory) != null;
            }
        }
    }
}
