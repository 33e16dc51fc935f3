using QuaneVo.Core.Models;

namespace QuaneVo.Core.Export;

/// <summary>Options of a single-master export.</summary>
public sealed record SingleExportOptions(
    bool ExportQcReport,
    bool ExportPromoMp3,
    bool IsFfmpegAvailable);

/// <summary>Result of a single-master export, with the paths of the extra files.</summary>
public sealed record SingleExportResult(
    ExportReport Report,
    IReadOnlyList<string> Extras);

/// <summary>Result of a distribution-pack export.</summary>
public sealed record DistributionPackResult(
    int ExportedCount,
    string OutputFolder,
    IReadOnlyList<ExportReport> Reports);
