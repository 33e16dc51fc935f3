/*
 * Pairs a hardware snapshot with a recommended stem-separation mode and timing estimates, and
 * formats them as short user-facing text. The text is in French, Spanish or English, and English
 * is used for any other language code.
 */
namespace QuaneVo.Core.Ai;

public sealed record MachineHardwareProfile(
    MachineHardwareSnapshot Hardware,
    StemEngineMode RecommendedMode,
    string RecommendedPackId,
    bool SupportsNeuralFast,
    bool SupportsNeuralStudioHd,
    int EstimatedFastSecsPer3Min,
    int EstimatedHdSecsPer3Min)
{
    public string GetShortHardwareSummary(string lang)
    {
        // AVX2 is reported ahead of NEON; Scalar is reported only when neither flag is set.
        string simd = Hardware.HasAvx2 ? "AVX2" : (Hardware.HasArmNeon ? "NEON" : "Scalar");
        // lang is compared exactly here, so "FR" gets the English text, whereas
        // GetRecommendationReason lowercases it first. VRAM is appended only from 0.5 GB, and the
        // 0.# format prints 7.95 as 8.
        string gpu = string.IsNullOrWhiteSpace(Hardware.GpuName)
            ? (lang == "fr" ? "Sans GPU dedie" : lang == "es" ? "Sin GPU dedicada" : "No dedicated GPU")
            : (Hardware.EstimatedGpuVramGb >= 0.5 ? $"{Hardware.GpuName} ({Hardware.EstimatedGpuVramGb:0.#} GB)" : Hardware.GpuName);

        return $"{Hardware.LogicalCores}T {simd} | {Hardware.TotalRamGb:0.#} GB RAM | {gpu}";
    }

    public string GetRecommendationReason(string lang)
    {
        // Arms are tried in order: NeuralFast matches first, then the not-NeuralStudioHd pattern
        // catches every other remaining mode. The last group is therefore reached only for
        // NeuralStudioHd, and each group's discard arm covers any language.
        return (RecommendedMode, lang.ToLowerInvariant()) switch
        {
            (StemEngineMode.NeuralFast, "fr") => $"Recommande : Temps Reel 0 ms + Pack IA Rapide (SCNet / HTDemucs MIT, ~{EstimatedFastSecsPer3Min} s / titre).",
            (StemEngineMode.NeuralFast, "es") => $"Recomendado: Tiempo Real 0 ms + Pack IA Rapida (SCNet / HTDemucs MIT, ~{EstimatedFastSecsPer3Min} s / pista).",
            (StemEngineMode.NeuralFast, _) => $"Recommended: 0 ms Realtime DSP + Fast AI Pack (SCNet / HTDemucs MIT, ~{EstimatedFastSecsPer3Min}s / track).",

            (not StemEngineMode.NeuralStudioHd, "fr") => "Recommande : Temps Reel Studio (DSP analytique 0 ms, 0 GPU requis). Packs IA deconseilles sur cette RAM/CPU.",
            (not StemEngineMode.NeuralStudioHd, "es") => "Recomendado: Tiempo Real Studio (DSP analitico 0 ms, sin GPU). Packs IA no recomendados en esta RAM/CPU.",
            (not StemEngineMode.NeuralStudioHd, _) => "Recommended: Realtime Studio DSP (0 ms, zero GPU required). Neural packs not recommended on this RAM/CPU.",

            (StemEngineMode.NeuralStudioHd, "fr") => $"Recommande : IA Studio HD (RoFormer / HTDemucs MIT, ~{EstimatedHdSecsPer3Min} s / titre) ou Temps Reel 0 ms.",
            (StemEngineMode.NeuralStudioHd, "es") => $"Recomendado: IA Studio HD (RoFormer / HTDemucs MIT, ~{EstimatedHdSecsPer3Min} s / pista) o Tiempo Real 0 ms.",
            (StemEngineMode.NeuralStudioHd, _) => $"Recommended: Studio HD AI (RoFormer / HTDemucs MIT, ~{EstimatedHdSecsPer3Min}s / track) or 0 ms Realtime DSP."
        };
    }
}
