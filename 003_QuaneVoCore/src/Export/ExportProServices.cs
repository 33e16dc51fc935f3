using QuaneVo.Core.Models;

namespace QuaneVo.Core.Export;

/// <summary>单文件导出选项。</summary>
public sealed record SingleExportOptions(
    bool ExportQcReport,
    bool ExportPromoMp3,
    bool IsFfmpegAvailable);

/// <summary>单文件导出结果（含额外文件路径列表）。</summary>
public sealed record SingleExportResult(
    ExportReport Report,
    IReadOnlyList<string> Extras);

/// <summary>发行包导出结果。</summary>
public sealed record DistributionPackResult(
    int ExportedCount,
    string OutputFolder,
    IReadOnlyList<ExportReport> Reports);
