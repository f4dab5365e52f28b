using System.Collections.Generic;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Which speech model to suggest, and which choices to offer. The recommendation is the first model
    /// in a fixed order of preference that can run on this machine and fits in memory: Parakeet or
    /// SenseVoice when they cover the selected languages, Large V3 Turbo on machines with enough logical
    /// processors, then Whisper Small and Base.
    /// </summary>
    public static class ModelAdvisor
    {
        /// <summary>Logical processors required before large-v3-turbo is suggested.</summary>
        public const int FastPcLogicalProcessors = 8;

        public static WhisperModels.ModelInfo Recommend(IReadOnlyCollection<string> languages, MachineInfo machine)
        {
            // A null machine means the machine this code is running on.
            machine = machine ?? MachineInfo.Current();
            foreach (var type in RuleOrder(languages, machine))
            {
                var candidate = WhisperModels.Get(type);
                if (CanRun(candidate, machine) && candidate.FitsInMemory(machine.TotalRamMegabytes)) return candidate;
            }
            // Reached only when no model in the rule order can run and fit. Base is then returned
            // even though it may not fit.
            return WhisperModels.Get(GgmlModelType.Base);
        }

        // Ordered list of models to recommend, in priority order.
        private static IEnumerable<GgmlModelType> RuleOrder(IReadOnlyCollection<string> languages, MachineInfo machine)
        {
            // With no languages, the language-specific models are never proposed, because Covers
            // is not even asked.
            var any = languages != null && languages.Count > 0;

            // 1) Parakeet v3 if it covers the languages.
            if (any && WhisperModels.Get(GgmlModelType.ParakeetV3).Covers(languages))
                yield return GgmlModelType.ParakeetV3;

            // 2) SenseVoice if it covers the languages.
            if (any && WhisperModels.Get(GgmlModelType.SenseVoice).Covers(languages))
                yield return GgmlModelType.SenseVoice;

            // 2.5) On faster machines, large-v3-turbo.
            if (machine.LogicalProcessors >= FastPcLogicalProcessors)
                yield return GgmlModelType.LargeV3Turbo;

            // 3) Whisper as the fallback: whichever is first and actually fits in memory wins.
            yield return GgmlModelType.Small;
            yield return GgmlModelType.Base;
        }

        /// <summary>
        /// Every model worth offering once a set of languages has been chosen, recommended first.
        /// Models that do not cover the languages or cannot run on this machine are left out, unless
        /// they are the current one.
        /// </summary>
        public static IReadOnlyList<ModelChoice> Choices(
            IReadOnlyCollection<string> languages, MachineInfo machine, GgmlModelType current)
        {
            machine = machine ?? MachineInfo.Current();
            var recommended = Recommend(languages, machine);
            // The recommended model is always the first row, even if it would fail the filter
            // below.
            var rows = new List<ModelChoice> { Row(recommended, languages, machine, recommended, current) };
            foreach (var type in DisplayOrder)
            {
                var model = WhisperModels.Get(type);
                // Skips the recommended model, which is already the first row. Comparing
                // references relies on WhisperModels.Get returning the same instance for a type.
                if (model == null || ReferenceEquals(model, recommended)) continue;
                // The current model stays listed even when it cannot run, so the user can see why
                // it is unusable.
                if (model.Type != current && (!model.Covers(languages) || !CanRun(model, machine))) continue;
                rows.Add(Row(model, languages, machine, recommended, current));
            }
            return rows;
        }

        private static ModelChoice Row(
            WhisperModels.ModelInfo model, IReadOnlyCollection<string> languages,
            MachineInfo machine, WhisperModels.ModelInfo recommended, GgmlModelType current)
        {
            return new ModelChoice
            {
                Model            = model,
                IsRecommended    = ReferenceEquals(model, recommended),
                IsCurrent        = model.Type == current,
                IsAvailable      = CanRun(model, machine),
                FitsInMemory     = model.FitsInMemory(machine.TotalRamMegabytes),
                CoversLanguages  = model.Covers(languages)
            };
        }

        private static bool CanRun(WhisperModels.ModelInfo model, MachineInfo machine)
        {
            // A null model counts as not runnable.
            return model != null && (!model.Needs64BitProcess || machine.Is64BitProcess);
        }

        private static readonly GgmlModelType[] DisplayOrder =
        {
            GgmlModelType.ParakeetV3, GgmlModelType.SenseVoice,
            GgmlModelType.LargeV3Turbo, GgmlModelType.Small, GgmlModelType.Base
        };
    }

    /// <summary>A model to offer, together with why it comes where it does.</summary>
    public sealed class ModelChoice
    {
        public WhisperModels.ModelInfo Model { get; internal set; }
        public bool IsRecommended   { get; internal set; }
        public bool IsCurrent       { get; internal set; }
        public bool IsAvailable     { get; internal set; }
        public bool FitsInMemory    { get; internal set; }
        public bool CoversLanguages { get; internal set; }
    }
}
