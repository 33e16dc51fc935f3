/*
 * Holds the main screen's bindable state as private fields that the CommunityToolkit.Mvvm source
 * generator turns into public properties that raise change notifications, so the Avalonia view
 * refreshes whenever one is assigned. The class is partial, so the generated properties join it as
 * one type. Fields marked null! start as null despite their non-nullable type, so reading one
 * before it is assigned returns null.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.App.I18n;
using QuaneVo.App.Services;
using QuaneVo.App.StyleProbeProcessing;
using QuaneVo.App.Utils;
using QuaneVo.Core.Models;
using QuaneVo.Core.Presets;

namespace QuaneVo.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each [ObservableProperty] field produces a PascalCase property, e.g. _loadedFileName becomes
    /// LoadedFileName; bindings and assignments must go through that property, since writing the
    /// field directly raises no notification.
    /// </summary>
    [ObservableProperty]
    private string _loadedFileName = null!;

    [ObservableProperty]
    private string _sourceSpecBadge = null!;

    // ── Doc 14 M4: platform preset selection ─────────────────────────
    [ObservableProperty]
    private PlatformPreset _selectedPreset = null!;

    [ObservableProperty]
    private GenreProfile _selectedGenre = null!;

    [ObservableProperty]
    private CharacterProfile _selectedCharacter = null!;

    [ObservableProperty]
    private double _autoMasterIntensity = 1.0;

    // ── Doc 14 M5: per-band EQ adjustment selection ──────────────────
    [ObservableProperty]
    private EqBandViewModel _selectedEqBand = null!;

    // ── Doc 14 M6/M7/M8: split-curtain after waveform ────────────────
    [ObservableProperty]
    private IReadOnlyList<float[]>? _afterWaveformPeaks;

    [ObservableProperty]
    private double _splitCurtainRatio;

    [ObservableProperty]
    private string _activeListenBadge = null!;

    [ObservableProperty]
    private Avalonia.Media.IBrush _beforePaneBorderBrush = null!;

    [ObservableProperty]
    private Avalonia.Media.IBrush _afterPaneBorderBrush = null!;

    /// <summary>
    /// Both panes start fully opaque at 1.0.
    /// </summary>
    [ObservableProperty]
    private double _beforePaneOpacity = 1.0;

    [ObservableProperty]
    private double _afterPaneOpacity = 1.0;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isBypassed;

    // ── Doc 14 M9: reference & loudness matching ─────────────────────
    [ObservableProperty]
    private bool _isListeningReference;

    [ObservableProperty]
    private bool _isLoudnessMatched;

    /// <summary>
    /// Changing HasReference also raises PropertyChanged for CanMatchReference, so anything bound
    /// to that member is re-read whenever this flag flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMatchReference))]
    private bool _hasReference;

    [ObservableProperty]
    private string _referenceFileName = null!;

    [ObservableProperty]
    private string _referenceBadgeText = null!;

    [ObservableProperty]
    private double _referenceMatchAmount = 0.5;

    [ObservableProperty]
    private IReadOnlyList<float>? _referenceSpectrumDb;

    [ObservableProperty]
    private bool _loopEnabled;

    [ObservableProperty]
    private double _loopStartRatio;

    /// <summary>
    /// With the start ratio at 0.0 and the end ratio at 1.0, the loop first covers the whole ratio
    /// range.
    /// </summary>
    [ObservableProperty]
    private double _loopEndRatio = 1.0;

    [ObservableProperty]
    private double _positionRatio;

    [ObservableProperty]
    private double _durationSecs;

    [ObservableProperty]
    private string _timeDisplay = null!;

    // ── Job 1: Core-computed waveform peaks ──────────────────────────
    [ObservableProperty]
    private IReadOnlyList<float[]>? _waveformPeaks;

    // ── Job 2: Professional EQ analyzer ──────────────────────────────
    [ObservableProperty]
    private IReadOnlyList<float>? _spectrumFreqs;

    /// <summary>
    /// Before and after spectra are separate lists, so either can be replaced alone and only its
    /// own bindings are notified.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<float>? _beforeSpectrumDb;

    [ObservableProperty]
    private IReadOnlyList<float>? _afterSpectrumDb;

    [ObservableProperty]
    private EqCurveResponse? _eqCurve;
}
