using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvtaTec.Transcription.Tests
{
    /// <summary>
    /// Writes a whisper.cpp ggml model with random weights: one layer each, a 64-wide state and the
    /// multilingual vocabulary (about 8 MB). It loads and runs in Whisper.net; its text is gibberish,
    /// so tests check the plumbing, not the words.
    /// </summary>
    internal static class TinyWhisperModel
    {
        private const int Vocab = 51865, AudioCtx = 1500, TextCtx = 448, State = 64, Mels = 80;

        /// <summary>
        /// Lazy is thread-safe by default, so tests running in parallel write the file only once.
        /// </summary>
        private static readonly Lazy<string> Shared = new Lazy<string>(() =>
        {
            string path = System.IO.Path.Combine(TestAudio.NewFolder(), "ggml-tiny-random.bin");
            Write(path);
            return path;
        });

        /// <summary>One model file for every test of the run.</summary>
        public static string Path => Shared.Value;

        private static void Write(string path)
        {
            // The fixed seed writes the same weights on every run.
            var random = new Random(7);
            using var w = new BinaryWriter(File.Create(path));
            // The ggml file magic comes first, then the hyperparameters in the order whisper.cpp
            // reads them.
            w.Write(0x67676d6c);
            // The order is vocab, audio ctx, state, heads and layers; text ctx, state, heads and
            // layers; mels; and ftype 1, which matches the half-precision matrices.
            foreach (int value in new[] { Vocab, AudioCtx, State, 1, 1, TextCtx, State, 1, 1, Mels, 1 })
                w.Write(value);

            // Mel filters: 80 rows of 201 bins.
            w.Write(Mels);
            // 201 bins is 400 / 2 + 1, and filter m is 0.5 on bins 2m-1 to 2m+1.
            w.Write(201);
            for (int m = 0; m < Mels; m++)
                for (int f = 0; f < 201; f++)
                    w.Write(Math.Abs(f - 2 * m) <= 1 ? 0.5f : 0f);

            // The base vocabulary; id 220 must be a single space.
            w.Write(50257);
            for (int i = 0; i < 50257; i++)
            {
                // Apart from the space, every token is a distinct "w" + id string.
                byte[] token = Encoding.UTF8.GetBytes(i == 220 ? " " : "w" + i);
                w.Write(token.Length);
                w.Write(token);
            }

            foreach (var (name, dims) in Tensors())
            {
                // Multi-dimensional weights are stored as type 1 (half), and biases and norms as
                // type 0 (float).
                bool matrix = dims.Length > 1 && name.EndsWith(".weight", StringComparison.Ordinal);
                byte[] nameBytes = Encoding.ASCII.GetBytes(name);
                // Each tensor has a header (dimension count, name length, type), then its
                // dimensions, its name and its values.
                w.Write(dims.Length);
                w.Write(nameBytes.Length);
                w.Write(matrix ? 1 : 0);
                long count = 1;
                foreach (int d in dims)
                {
                    w.Write(d);
                    count *= d;
                }
                w.Write(nameBytes);
                // Layer norms get weight 1 and bias 0, so they start out as identity.
                bool norm = name.Contains("ln", StringComparison.Ordinal) && dims.Length == 1;
                for (long i = 0; i < count; i++)
                {
                    float value = norm ? (name.EndsWith(".weight", StringComparison.Ordinal) ? 1f : 0f)
                                       : (float)(random.NextDouble() - 0.5) * 0.2f;
                    if (matrix) w.Write((Half)value);
                    else w.Write(value);
                }
            }
        }

        private static IEnumerable<(string, int[])> Tensors()
        {
            const int D = State;
            // Dimensions are listed innermost first: { D, AudioCtx } is 1500 rows of 64.
            yield return ("encoder.positional_embedding", new[] { D, AudioCtx });
            yield return ("encoder.conv1.weight", new[] { 3, Mels, D });
            // Conv biases are 2-D with a leading 1.
            yield return ("encoder.conv1.bias", new[] { 1, D });
            yield return ("encoder.conv2.weight", new[] { 3, D, D });
            yield return ("encoder.conv2.bias", new[] { 1, D });
            yield return ("encoder.ln_post.weight", new[] { D });
            yield return ("encoder.ln_post.bias", new[] { D });
            foreach (var t in Block("encoder.blocks.0.", "attn")) yield return t;
            yield return ("decoder.positional_embedding", new[] { D, TextCtx });
            yield return ("decoder.token_embedding.weight", new[] { D, Vocab });
            yield return ("decoder.ln.weight", new[] { D });
            yield return ("decoder.ln.bias", new[] { D });
            foreach (var t in Block("decoder.blocks.0.", "attn")) yield return t;
            yield return ("decoder.blocks.0.cross_attn_ln.weight", new[] { D });
            yield return ("decoder.blocks.0.cross_attn_ln.bias", new[] { D });
            // The decoder block also has cross-attention with its own layer norm.
            foreach (var t in Attention("decoder.blocks.0.cross_attn")) yield return t;
        }

        private static IEnumerable<(string, int[])> Block(string prefix, string attention)
        {
            const int D = State;
            yield return (prefix + "mlp_ln.weight", new[] { D });
            yield return (prefix + "mlp_ln.bias", new[] { D });
            yield return (prefix + "attn_ln.weight", new[] { D });
            yield return (prefix + "attn_ln.bias", new[] { D });
            yield return (prefix + "mlp.0.weight", new[] { D, 4 * D });
            yield return (prefix + "mlp.0.bias", new[] { 4 * D });
            yield return (prefix + "mlp.2.weight", new[] { 4 * D, D });
            yield return (prefix + "mlp.2.bias", new[] { D });
            foreach (var t in Attention(prefix + attention)) yield return t;
        }

        private static IEnumerable<(string, int[])> Attention(string prefix)
        {
            const int D = State;
            yield return (prefix + ".query.weight", new[] { D, D });
            yield return (prefix + ".query.bias", new[] { D });
            // The key projection has no bias.
            yield return (prefix + ".key.weight", new[] { D, D });
            yield return (prefix + ".value.weight", new[] { D, D });
            yield return (prefix + ".value.bias", new[] { D });
            yield return (prefix + ".out.weight", new[] { D, D });
            yield return (prefix + ".out.bias", new[] { D });
        }
    }
}
