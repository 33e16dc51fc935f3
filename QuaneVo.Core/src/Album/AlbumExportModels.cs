/*
 * Records carry an album export from request to outcome: one record holds the inputs, each track
 * result pairs an export report with quality checks, and a batch report gathers them.
 */
using QuaneVo.Core.Models;
using QuaneVo.Core.QualityControl;
using System.Collections.Generic;

namespace QuaneVo.Core.Album;

/// <summary>
/// WriteQcReports defaults to true, so QC reports are written unless the caller turns them off.
/// </summary>
public sealed record AlbumExportOptions(
    string OutputDirectory,
    string AlbumTitle,
    string Artist,
    string Year,
    double BaseTargetLufs,
    double CeilingDbtp,
    uint? TargetSampleRate,
    ExportFormat ExportFormat,
    BitDepth BitDepth,
    DitherMode DitherMode,
    bool WriteQcReports = true);

public sealed record AlbumTrackExportResult(
    int TrackNumber,
    string Title,
    string Isrc,
    double TargetLufs,
    string OutputFilePath,
    ExportReport Report,
    IReadOnlyList<QcCheckItem> QcChecks,
    bool Passed);

/// <summary>
/// Both report paths may be null; AllPassed is a stored value that nothing here derives from
/// Tracks.
/// </summary>
public sealed record AlbumBatchReport(
    string AlbumTitle,
    string Artist,
    string Year,
    string OutputDirectory,
    double BaseTargetLufs,
    IReadOnlyList<AlbumTrackExportResult> Tracks,
    string? AlbumQcMarkdownPath,
    string? ManifestJsonPath,
    bool AllPassed);
