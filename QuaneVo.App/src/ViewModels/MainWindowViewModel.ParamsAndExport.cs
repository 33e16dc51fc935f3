/*
 * Drives the mastering rack's view model: BuildParams turns the bound UI properties into a
 * MasteringParams snapshot, which goes to the playback engine and the export service, and
 * ApplyParamsToProperties writes a snapshot back into the properties with live updates suppressed.
 * A meter timer polls the engine for play state, position and vectorscope samples and passes them
 * to Metrology, and it skips every tick while an export is busy. Single and pack exports share the
 * IsBusy guard, clear it in finally, report through StatusMessage and record a telemetry event on
 * success. Seek and loop positions are kept as 0–1 ratios and turned into seconds only when sent
 * to the engine, which needs a known positive duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using QuaneVo.Core.Export;
using QuaneVo.Core.Models;
using System.Globalization;
using QuaneVo.Core.Licensing;
using QuaneVo.App.Services;
using QuaneVo.Core.Localization;

namespace QuaneVo.App.ViewModels;

/// <summary>
/// VM principale du rack : lecture et métriques LIVE (Vectorscope, position,
/// boucle), construction des paramètres de mastering depuis l'UI, et export
/// du master (single) ou d'un pack de distribution.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
  /// <summary>
  /// Reloads the last loaded track into the engine after an album batch, but only when an engine
  /// exists and the file is still on disk. The path and params are captured on the calling thread,
  /// and the blocking load runs on the thread pool. Listen mode and loop are then pushed again and
  /// the preview analysis is rerun, in that order, once the engine holds the file.
  /// </summary>
  private async Task RestoreConsoleEngineAfterBatchAsync()
  {
    if (_engine is null || string.IsNullOrWhiteSpace(_loadedFilePath) || !File.Exists(_loadedFilePath))
      return;

    // Copied before Task.Run so the background lambda reads a fixed value rather than the field.
    var path = _loadedFilePath;
    var rack = BuildParams();
    await Task.Run(() =>
    {
      // LoadFile runs before UpdateParams so the rack is applied to the newly loaded file.
      _engine.LoadFile(path);
      _engine.UpdateParams(rack);
    });
    SyncListenModeToEngine();
    SyncLoopToEngine();
    await RunPreviewAnalysisAsync();
  }

  public async Task ExportSingleMasterAsync(string outputPath)
  {
    // Returns without any message when there is no export service, no audio, an operation in
    // progress or an empty path.
    if (_exportService is null || !HasAudio || IsBusy || string.IsNullOrWhiteSpace(outputPath)) return;

    // The extension typed in the dialog wins; without a .flac / .wav
    // extension, the ExportFormat combo is used.
    var ext = Path.GetExtension(outputPath);
    // Example: "mix.FLAC" gives Flac and "mix.wav" gives Wav, while "mix" or "mix.mp3" fall back
    // to the ExportFormat property.
    var requestedFormat = string.Equals(ext, ".flac", StringComparison.OrdinalIgnoreCase) ? ExportFormat.Flac
                       : string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase)  ? ExportFormat.Wav
                       : ExportFormat;

    // WAV single export counts against the daily trial quota.
    if (!TryCheckSingleMasterExport(requestedFormat, out var isTrialWavExport, out var trialRemainingBefore))
      return;

    // IsBusy is set only after the quota check passes, so a refused export leaves the view
    // untouched, and the finally block clears it even when the export throws.
    IsBusy = true;
    StatusMessage = Loc.Format("Status.ExportingSingle", Path.GetFileName(outputPath));
    try
    {
      // A fresh snapshot is built and only its format is overridden, so a typed extension never
      // changes the ExportFormat property itself.
      var exportParams = BuildParams();
      exportParams.ExportFormat = requestedFormat;
      var result = await _exportService.ExportSingleAsync(exportParams, outputPath,
          new SingleExportOptions(AlsoExportQcReport, AlsoExportPromoMp3, IsFfmpegAvailable));
      // The after-export metrics replace the metrology values and drive the QC checks, and they
      // stay readable through LastExportReport.
      _lastExportReport = result.Report;
      Metrology.UpdateAfterMetrics(result.Report.After);
      UpdateQcFromAfterReport();
      // Example: two extras a and b become " + a, b", and with no extras the suffix is empty.
      var extras = result.Extras.Count > 0 ? " + " + string.Join(", ", result.Extras) : string.Empty;
      // Kind is trial_wav or single depending on the quota check, and the format comes from the
      // snapshot actually exported, not from the combo.
      _telemetry.TrackEvent("export_completed", new Dictionary<string, object?>
      {
        ["kind"] = isTrialWavExport ? "trial_wav" : "single",
        ["format"] = exportParams.ExportFormat == ExportFormat.Flac ? "flac" : "wav"
      });
      // Register the trial WAV export and surface the remaining counter.
      if (isTrialWavExport)
      {
        // Reached only after ExportSingleAsync returned, so a failed export never records a trial
        // slot; the count taken before the export is passed in, and the returned count is shown in
        // the status.
        var newRemaining = Licensing.RecordTrialWavExportCompleted(trialRemainingBefore);
        StatusMessage = Loc.Format(
          "Status.ExportSingleTrialSuccess",
          result.Report.After.IntegratedLufs,
          result.Report.After.TruePeakDbtp,
          extras,
          newRemaining,
          3);
      }
      else
      {
        StatusMessage = Loc.Format(
          "Status.ExportSingleSuccess",
          result.Report.After.IntegratedLufs,
          result.Report.After.TruePeakDbtp,
          extras);
      }
    }
    catch (Exception ex)
    {
      // Any exception ends as a status message instead of propagating, and IsBusy is still reset
      // below.
      StatusMessage = Loc.Format("Status.ExportFailed", ex.Message);
    }
    finally
    {
      IsBusy = false;
    }
  }

  /// <summary>
  /// Uses the same guards as a single export plus a pro-feature check; the pack is built from a
  /// fresh params snapshot and from the loaded file name without its extension.
  /// </summary>
  public async Task ExportDistributionPackAsync(string folderPath)
  {
    if (_exportService is null || !HasAudio || IsBusy || string.IsNullOrWhiteSpace(folderPath)) return;

    if (!TryCheckProFeature(ProFeature.DistributionPackExport)) return;

    IsBusy = true;
    StatusMessage = Loc["Status.ExportingPack"];
    try
    {
      var baseName = Path.GetFileNameWithoutExtension(LoadedFileName);
      var result = await _exportService.ExportDistributionPackAsync(BuildParams(), baseName, folderPath, true);
      _telemetry.TrackEvent("export_completed", new Dictionary<string, object?>
      {
        ["kind"] = "distribution_pack",
        ["format"] = "multi"
      });
      // Reports the folder the export service returned and how many files it wrote.
      StatusMessage = Loc.Format("Status.ExportPackSuccess", result.OutputFolder, result.ExportedCount);
    }
    catch (Exception ex)
    {
      StatusMessage = Loc.Format("Status.ExportFailed", ex.Message);
    }
    finally
    {
      IsBusy = false;
    }
  }

  /// <summary>
  /// Telemetry-only hook for exceptions caught at a UI boundary; every report is flagged fatal
  /// (not handled), and the boundary defaults to ui_action.
  /// </summary>
  public void ReportUiException(Exception ex, string boundary = "ui_action")
  {
    _telemetry.TrackException(ex, boundary, handled: false);
  }

  /// <summary>
  /// Takes the format from the album's own ExportFormat, not the single-export setting.
  /// </summary>
  public void TrackAlbumBatchExported()
  {
    _telemetry.TrackEvent("export_completed", new Dictionary<string, object?>
    {
      ["kind"] = "album_batch",
      ["format"] = Album.ExportFormat == ExportFormat.Flac ? "flac" : "wav"
    });
  }

  public void SeekRatio(double ratio)
  {
    if (_engine is null || !HasAudio || DurationSecs <= 0.0) return;
    // Example: ratio 0.25 on a 200 s track seeks to 50 s, and ratio 1.3 is clamped to 1.0 and
    // seeks to 200 s.
    var seekSecs = Math.Clamp(ratio, 0.0, 1.0) * DurationSecs;
    _engine.Seek(seekSecs);
    // Ratio and time text are updated at once instead of waiting for the next meter tick.
    PositionRatio = Math.Clamp(ratio, 0.0, 1.0);
    TimeDisplay = $"{FormatTime(seekSecs)} / {FormatTime(DurationSecs)}";
  }

  public void SetLoopRange(double startRatio, double endRatio)
  {
    // Start stays at or below 0.98 and end at least 0.02 past start, so the loop always spans at
    // least 2% of the track. Example: start 0.99 and end 0.5 give 0.98 to 1.0.
    LoopStartRatio = Math.Clamp(startRatio, 0.0, 0.98);
    LoopEndRatio = Math.Clamp(endRatio, LoopStartRatio + 0.02, 1.0);
    LoopEnabled = true;
    SyncLoopToEngine();
  }

  /// <summary>
  /// Converts ratios to seconds and is skipped while the duration is unknown, so a loop set earlier
  /// reaches the engine only when resynced later, as RestoreConsoleEngineAfterBatchAsync does.
  /// </summary>
  private void SyncLoopToEngine()
  {
    if (_engine is null || DurationSecs <= 0.0) return;
    _engine.SetLoop(
      LoopEnabled,
      LoopStartRatio * DurationSecs,
      LoopEndRatio * DurationSecs);
  }

  private void OnMeterTick(object? sender, EventArgs e)
  {
    // No engine reads happen during a busy operation or an album export; the timer keeps firing
    // but each tick returns here.
    if (_engine is null || !HasAudio || IsBusy || Album.IsExporting) return;

    var meters = _engine.GetLiveMeters();
    IsPlaying = meters.IsPlaying;
    if (meters.DurationSecs > 0.0)
    {
      PositionRatio = Math.Clamp(meters.PositionSecs / meters.DurationSecs, 0.0, 1.0);

      // The text is rebuilt only when the whole-second position or duration changes, so most ticks
      // skip formatting. The _lastTime fields hold the seconds last shown.
      var posSec = (int)Math.Floor(Math.Max(0, meters.PositionSecs));
      var durSec = (int)Math.Floor(Math.Max(0, meters.DurationSecs));
      if (posSec != _lastTimePosSec || durSec != _lastTimeDurSec)
      {
        _lastTimePosSec = posSec;
        _lastTimeDurSec = durSec;
        TimeDisplay = $"{FormatTime(meters.PositionSecs)} / {FormatTime(meters.DurationSecs)}";
      }
    }

    if (meters.IsPlaying)
    {
      // The engine fills Metrology's reusable scratch buffer and returns how many samples it
      // copied, and that count is passed on with the meters.
      var vectorCopied = _engine.GetVectorscopeSamples(Metrology.VectorscopeScratchBuffer);
      Metrology.ApplyLiveMeters(meters, vectorCopied);
    }
    else if (!Metrology.IsIdle)
    {
      // When playback is stopped, the meters decay each tick until Metrology reports idle, and
      // after that the tick leaves them alone.
      Metrology.DecayLiveMeters();
    }

    // PERF — Ajuste la cadence du timer selon l'état de lecture.
    UpdateMeterTimerCadence();
  }

  /// <summary>
  /// Creates a new MasteringParams from the current properties on every call, so callers get an
  /// independent snapshot they may modify, as ExportSingleMasterAsync does with the format.
  /// </summary>
  private MasteringParams BuildParams()
  {
    // Any option other than the four listed rates, such as Native, leaves TargetSampleRate null.
    uint? resample = SelectedSampleRateOption switch
    {
      "44100 Hz" => 44100u,
      "48000 Hz" => 48000u,
      "88200 Hz" => 88200u,
      "96000 Hz" => 96000u,
      _ => null
    };

    // ISRC normalisé (trim + majuscules) avant d'être attaché aux métadonnées.
    var isrcTrimmed = MetaIsrc.Trim().ToUpperInvariant();

    // The solo band is the index of the selected band in EqBands, set only when solo is on and the
    // band is still in the collection; otherwise it stays null.
    uint? soloBand = null;
    if (SoloSelectedBand && SelectedEqBand is not null)
    {
      var idx = EqBands.IndexOf(SelectedEqBand);
      if (idx >= 0) soloBand = (uint)idx;
    }

    // Text fields are trimmed, and the metadata is attached below only when IsEmpty is false,
    // otherwise Metadata is null.
    var metadata = new TrackMetadata
    {
      Title = MetaTitle.Trim(),
      Artist = MetaArtist.Trim(),
      Album = MetaAlbum.Trim(),
      Year = MetaYear.Trim(),
      Isrc = isrcTrimmed,
      Comment = "Mastered with QuaneVo V2"
    };

    // LimiterTargetLufs is null unless the LUFS lock is on, and ApplyParamsToProperties reverses
    // this by deriving the lock from HasValue.
    return new MasteringParams
    {
      InputTrimDb = InputTrimDb,
      DcOffsetRemoval = DcOffsetRemoval,
      HpfEnabled = HpfEnabled,
      HpfFreqHz = HpfFreqHz,
      HpfSlope = HpfSlope,
      StemRebalance = Stems.ToConfig(),
      EqEnabled = EqEnabled,
      EqAntiCramping = EqAntiCramping,
      EqPhaseMode = EqLinearPhase ? EqPhaseMode.LinearPhase : EqPhaseMode.MinimumPhase,
      SoloEqBand = soloBand,
      EqBands = EqBands.Select(b => b.ToConfig()).ToList(),
      UnmaskAmount = UnmaskAmount,
      DeharshAmount = DeharshAmount,
      Multiband = Multiband.ToConfig(),
      CompressorEnabled = CompressorEnabled,
      CompThresholdDb = CompThresholdDb,
      CompRatio = CompRatio,
      CompAttackMs = CompAttackMs,
      CompReleaseMs = CompReleaseMs,
      CompKneeDb = CompKneeDb,
      CompSidechainHpfHz = CompSidechainHpfHz,
      CompMakeupDb = CompMakeupDb,
      CompMix = CompMix,
      CompAutoRelease = CompAutoRelease,
      CompDetectorRms = CompDetectorRms,
      CompStereoLink = CompStereoLink,
      StereoEnabled = StereoEnabled,
      MonoMakerHz = MonoMakerHz,
      StereoWidth = StereoWidth,
      SaturationEnabled = SaturationEnabled,
      SaturationMode = SaturationMode,
      SaturationDriveDb = SaturationDriveDb,
      SaturationMix = SaturationMix,
      PreClipperEnabled = PreClipperEnabled,
      PreClipperThresholdDb = PreClipperThresholdDb,
      PreClipperKneeDb = PreClipperKneeDb,
      PreClipperMix = PreClipperMix,
      LimiterEnabled = LimiterEnabled,
      LimiterCeilingDbtp = LimiterCeilingDbtp,
      LimiterTargetLufs = UseTargetLufsLock ? LimiterTargetLufs : null,
      LimiterDriveDb = LimiterDriveDb,
      LimiterReleaseMs = LimiterReleaseMs,
      LimiterLookaheadMs = LimiterLookaheadMs,
      LimiterOversampling = LimiterOversampling,
      LimiterStyle = LimiterStyle,
      LimiterStereoLink = LimiterStereoLink,
      TargetSampleRate = resample,
      ExportBitDepth = ExportBitDepth,
      DitherMode = DitherMode,
      ExportFormat = ExportFormat,
      CodecSimulation = CodecSimulation,
      CodecDeltaOnly = CodecDeltaOnly,
      MonitorMode = MonitorMode,
      Metadata = metadata.IsEmpty ? null : metadata
    };
  }

  /// <summary>
  /// Pousse toutes les propriétés d'un <see cref="MasteringParams"/> dans les
  /// setters UI correspondants, avec les mises à jour LIVE suspendues, pour que
  /// la vue reflète le rack appliqué au moteur.
  ///
  /// Les sous-ensembles (bandes EQ, stems, multibande) sont synchronisés via
  /// SyncEqBandsCollection / LoadFrom sur les ViewModels existants.
  /// </summary>
  private void ApplyParamsToProperties(MasteringParams p, bool applyMetadata = false)
  {
    // Set before any assignment and cleared in finally, so none of the setters below triggers a
    // live update, even if one of them throws.
    _suppressLiveUpdates = true;
    try
    {
      InputTrimDb = p.InputTrimDb;
      DcOffsetRemoval = p.DcOffsetRemoval;
      HpfEnabled = p.HpfEnabled;
      HpfFreqHz = p.HpfFreqHz;
      HpfSlope = p.HpfSlope;
      Stems.LoadFrom(p.StemRebalance);

      EqEnabled = p.EqEnabled;
      EqAntiCramping = p.EqAntiCramping;
      EqLinearPhase = p.EqPhaseMode == EqPhaseMode.LinearPhase;
      // A null band list is synced as an empty list rather than skipped.
      SyncEqBandsCollection(p.EqBands ?? new List<EqBandConfig>());
      // The solo index is restored only when it falls inside the synced bands, and an out-of-range
      // index just turns solo off.
      if (p.SoloEqBand is uint soloIdx && soloIdx < EqBands.Count)
      {
        SelectedEqBand = EqBands[(int)soloIdx];
        SoloSelectedBand = true;
      }
      else
      {
        SoloSelectedBand = false;
      }

      // A null multiband config leaves the current multiband settings as they are.
      if (p.Multiband is not null) Multiband.LoadFrom(p.Multiband);

      CompressorEnabled = p.CompressorEnabled;
      CompThresholdDb = p.CompThresholdDb;
      CompRatio = p.CompRatio;
      CompAttackMs = p.CompAttackMs;
      CompReleaseMs = p.CompReleaseMs;
      CompKneeDb = p.CompKneeDb;
      CompSidechainHpfHz = p.CompSidechainHpfHz;
      CompMakeupDb = p.CompMakeupDb;
      CompMix = p.CompMix;
      CompAutoRelease = p.CompAutoRelease;
      CompDetectorRms = p.CompDetectorRms;
      CompStereoLink = p.CompStereoLink;
      StereoEnabled = p.StereoEnabled;
      MonoMakerHz = p.MonoMakerHz;
      StereoWidth = p.StereoWidth;
      UnmaskAmount = p.UnmaskAmount;
      DeharshAmount = p.DeharshAmount;
      SaturationEnabled = p.SaturationEnabled;
      SaturationMode = p.SaturationMode;
      SaturationDriveDb = p.SaturationDriveDb;
      SaturationMix = p.SaturationMix;
      PreClipperEnabled = p.PreClipperEnabled;
      PreClipperThresholdDb = p.PreClipperThresholdDb;
      PreClipperKneeDb = p.PreClipperKneeDb;
      PreClipperMix = p.PreClipperMix;
      LimiterEnabled = p.LimiterEnabled;
      LimiterCeilingDbtp = p.LimiterCeilingDbtp;
      UseTargetLufsLock = p.LimiterTargetLufs.HasValue;
      // With no stored target the field still gets -14.0, so the control has a value while the
      // lock is off.
      LimiterTargetLufs = p.LimiterTargetLufs ?? -14.0;
      LimiterDriveDb = p.LimiterDriveDb;
      LimiterReleaseMs = p.LimiterReleaseMs;
      LimiterLookaheadMs = p.LimiterLookaheadMs;
      LimiterOversampling = p.LimiterOversampling;
      LimiterStyle = p.LimiterStyle;
      LimiterStereoLink = p.LimiterStereoLink;
      // Rebuilds the same "<rate> Hz" strings that BuildParams matches, so the rate round-trips,
      // and null maps to Native.
      SelectedSampleRateOption = p.TargetSampleRate is uint sr ? $"{sr} Hz" : "Native";
      ExportBitDepth = p.ExportBitDepth;
      DitherMode = p.DitherMode;
      ExportFormat = p.ExportFormat;
      CodecSimulation = p.CodecSimulation;
      CodecDeltaOnly = p.CodecDeltaOnly;
      MonitorMode = p.MonitorMode;

      // Optionnel : par défaut on NE touche PAS aux champs ID3 (Artist / Album /
      // Title / Year / Isrc) ; applyMetadata=true les restitue depuis p.Metadata.
      if (applyMetadata)
      {
        MetaTitle  = p.Metadata?.Title  ?? string.Empty;
        MetaArtist = p.Metadata?.Artist ?? string.Empty;
        MetaAlbum  = p.Metadata?.Album  ?? string.Empty;
        // A missing year falls back to the current year in invariant digits, unlike the other
        // fields, which become empty.
        MetaYear   = p.Metadata?.Year   ?? DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
        MetaIsrc   = p.Metadata?.Isrc   ?? string.Empty;
      }
    }
    finally
    {
      _suppressLiveUpdates = false;
    }
  }

  private void UpdateQcFromAfterReport()
  {
    // Uses the same mapping as BuildParams, except that Native falls back to the source sample
    // rate from the before report, and then to 48000 when no report is loaded.
    var rate = SelectedSampleRateOption switch
    {
      "44100 Hz" => 44100u,
      "48000 Hz" => 48000u,
      "88200 Hz" => 88200u,
      "96000 Hz" => 96000u,
      _ => Metrology.BeforeReport?.SourceInfo?.SampleRate ?? 48000u
    };
    Metrology.UpdateQcChecks(rate, ExportBitDepth);
  }

  private static string FormatTime(double secs)
  {
    // NaN, infinite or negative times show 00:00.
    if (double.IsNaN(secs) || double.IsInfinity(secs) || secs < 0.0) return "00:00";
    var ts = TimeSpan.FromSeconds(secs);
    // Minutes are total minutes, so they can go past 59: 3725 s shows 62:05.
    return $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}";
  }

  public ExportReport? LastExportReport => _lastExportReport;

  /// <summary>
  /// Two-way binding for the telemetry checkbox. Reads
  /// TelemetryService.IsOptedOut and writes through SetOptOut.
  /// </summary>
  public bool IsTelemetryEnabled
  {
    // The checkbox is the inverse of the opt-out flag.
    get => !_telemetry.IsOptedOut;
    set
    {
      var newOptOut = !value;
      // Returns early when the value is unchanged, so a binding echo neither calls SetOptOut nor
      // raises PropertyChanged again.
      if (_telemetry.IsOptedOut == newOptOut) return;
      _telemetry.SetOptOut(newOptOut);
      OnPropertyChanged(nameof(IsTelemetryEnabled));
    }
  }

  [RelayCommand]
  private void OpenReviewPage()
  {
    // A French UI opens the French review page and every other language opens the English one; if
    // the link cannot be opened, the URL is put in the status bar instead.
    var culture = _localization.CurrentLanguage;
    var url = string.Equals(culture, "fr", StringComparison.OrdinalIgnoreCase)
      ? "https://www.studio-vendor.example/product/#reviews"
      : "https://www.studio-vendor.example/en/product/#reviews";
    if (!_linkOpener.TryOpenUrl(url))
      StatusMessage = url;
  }

  [RelayCommand]
  private void OpenSupportPage()
  {
    // Uses the same language choice and status-bar fallback as OpenReviewPage.
    var culture = _localization.CurrentLanguage;
    var url = string.Equals(culture, "fr", StringComparison.OrdinalIgnoreCase)
      ? "https://www.studio-vendor.example/support/"
      : "https://www.studio-vendor.example/en/support/";
    if (!_linkOpener.TryOpenUrl(url))
      StatusMessage = url;
  }

  public void Dispose()
  {
    // The _disposed flag makes a second call do nothing; timers stop before the telemetry and
    // engine are disposed, so no further tick reaches a disposed engine.
    if (_disposed) return;
    _disposed = true;
    _meterTimer.Stop();
    _analysisDebounceTimer.Stop();
    _historyDebounceTimer.Stop();
    _telemetry.Dispose();
    _engine?.Dispose();
  }
}
