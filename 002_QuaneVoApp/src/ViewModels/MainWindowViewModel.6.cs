/*
 * Keeps the settings of the shared processing chain as fields grouped by stage, for the UI to bind
 * to. Each [ObservableProperty] field gets a generated public property that raises change
 * notifications when it is set. No field has an initializer, so every setting starts at its type's
 * default: false, 0, or the zero value of its enum.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuaneVo.Core.Models;

namespace QuaneVo.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    // Input stage.
    [ObservableProperty] private double _inputTrimDb;
    /// <summary>
    /// The toolkit names each generated property after its field, dropping the underscore and
    /// capitalizing the first letter, so this one binds as DcOffsetRemoval.
    /// </summary>
    [ObservableProperty] private bool _dcOffsetRemoval;

    // High-pass filter.
    [ObservableProperty] private bool _hpfEnabled;
    [ObservableProperty] private double _hpfFreqHz;
    [ObservableProperty] private FilterSlope _hpfSlope;

    // EQ.
    [ObservableProperty] private bool _eqEnabled;
    [ObservableProperty] private bool _eqAntiCramping;
    [ObservableProperty] private bool _eqLinearPhase;
    [ObservableProperty] private bool _soloSelectedBand;

    // Compressor.
    [ObservableProperty] private bool _compressorEnabled;
    [ObservableProperty] private double _compThresholdDb;
    [ObservableProperty] private double _compRatio;
    [ObservableProperty] private double _compAttackMs;
    [ObservableProperty] private double _compReleaseMs;
    [ObservableProperty] private double _compKneeDb;
    [ObservableProperty] private double _compSidechainHpfHz;
    [ObservableProperty] private double _compMakeupDb;
    [ObservableProperty] private double _compMix;
    [ObservableProperty] private bool _compAutoRelease;
    [ObservableProperty] private double _compDetectorRms;
    [ObservableProperty] private double _compStereoLink;

    // Stereo.
    [ObservableProperty] private bool _stereoEnabled;
    [ObservableProperty] private double _monoMakerHz;
    [ObservableProperty] private double _stereoWidth;

    // Shaping.
    [ObservableProperty] private double _unmaskAmount;
    [ObservableProperty] private double _deharshAmount;

    // Saturation.
    [ObservableProperty] private bool _saturationEnabled;
    [ObservableProperty] private SaturationMode _saturationMode;
    [ObservableProperty] private double _saturationDriveDb;
    [ObservableProperty] private double _saturationMix;

    // Pre-clipper.
    [ObservableProperty] private bool _preClipperEnabled;
    /// <summary>
    /// The generated setter skips notification when the new value equals the old one, so setting
    /// the same threshold again changes nothing downstream.
    /// </summary>
    [ObservableProperty] private double _preClipperThresholdDb;
    [ObservableProperty] private double _preClipperKneeDb;
    [ObservableProperty] private double _preClipperMix;

    // Limiter.
    [ObservableProperty] private bool _limiterEnabled;
}
