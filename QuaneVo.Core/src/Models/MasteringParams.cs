/*
 * The full parameter set of the mastering rack, from input trim through EQ, multiband, compressor,
 * stereo, saturation, clipper and limiter to the export format and tags. It travels as JSON (via
 * QuaneVoJson.Options) to the native engine and into sessions, presets and the rack history. A
 * fresh instance is a neutral, usable rack: every processor is flat or off except a transparent
 * limiter at -1 dBTP, and it always holds the eight EQ bands and a four-band multiband section the
 * editors read by index.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneVo.Core.Models;

public sealed class MasteringParams
{
    public double InputTrimDb { get; set; }
    public bool DcOffsetRemoval { get; set; } = true;
    public bool HpfEnabled { get; set; }
    public double HpfFreqHz { get; set; } = 30.0;
    public FilterSlope HpfSlope { get; set; } = FilterSlope.Db24;
    public StemRebalanceConfig StemRebalance { get; set; } = new();

    public bool EqEnabled { get; set; } = true;
    public bool EqAntiCramping { get; set; } = true;
    public EqPhaseMode EqPhaseMode { get; set; } = EqPhaseMode.MinimumPhase;
    /// <summary>Index into <see cref="EqBands"/> of the band heard alone, or null for none.</summary>
    public uint? SoloEqBand { get; set; }
    /// <summary>Starts with the eight flat default bands (B1 Low to B8 Tilt).</summary>
    public List<EqBandConfig> EqBands { get; set; } = EqBandConfig.CreateDefaultBands();
    public double UnmaskAmount { get; set; }
    public double DeharshAmount { get; set; }
    public MultibandConfig Multiband { get; set; } = new();

    public bool CompressorEnabled { get; set; }
    public double CompThresholdDb { get; set; } = -24.0;
    public double CompRatio { get; set; } = 3.0;
    public double CompAttackMs { get; set; } = 10.0;
    public double CompReleaseMs { get; set; } = 120.0;
    public double CompKneeDb { get; set; } = 2.0;
    public double CompSidechainHpfHz { get; set; } = 40.0;
    public double CompMakeupDb { get; set; }
    public double CompMix { get; set; } = 1.0;
    public bool CompAutoRelease { get; set; }
    /// <summary>Detector blend from peak (0) to RMS (1).</summary>
    public double CompDetectorRms { get; set; } = 1.0;
    public double CompStereoLink { get; set; } = 1.0;

    public bool StereoEnabled { get; set; }
    public double MonoMakerHz { get; set; } = 150.0;
    /// <summary>Width as a ratio: 1.0 leaves the image unchanged.</summary>
    public double StereoWidth { get; set; } = 1.0;

    public bool SaturationEnabled { get; set; }
    public SaturationMode SaturationMode { get; set; } = SaturationMode.Tape;
    public double SaturationDriveDb { get; set; }
    public double SaturationMix { get; set; } = 1.0;

    public bool PreClipperEnabled { get; set; }
    public double PreClipperThresholdDb { get; set; } = -1.0;
    public double PreClipperKneeDb { get; set; } = 1.5;
    public double PreClipperMix { get; set; } = 1.0;

    public bool LimiterEnabled { get; set; } = true;
    public double LimiterCeilingDbtp { get; set; } = -1.0;
    /// <summary>Integrated loudness the limiter drives to; null leaves the drive manual.</summary>
    public double? LimiterTargetLufs { get; set; }
    public double LimiterDriveDb { get; set; }
    public double LimiterReleaseMs { get; set; } = 100.0;
    public double LimiterLookaheadMs { get; set; } = 5.0;
    public uint LimiterOversampling { get; set; } = 4;
    public LimiterStyle LimiterStyle { get; set; } = LimiterStyle.Transparent;
    public double LimiterStereoLink { get; set; } = 1.0;

    /// <summary>Output sample rate in Hz; null keeps the source rate.</summary>
    public uint? TargetSampleRate { get; set; }
    public BitDepth ExportBitDepth { get; set; } = BitDepth.Pcm24;
    public DitherMode DitherMode { get; set; } = DitherMode.None;
    public ExportFormat ExportFormat { get; set; } = ExportFormat.Wav;
    public CodecSimulationMode CodecSimulation { get; set; } = CodecSimulationMode.Off;
    public bool CodecDeltaOnly { get; set; }
    public MonitorMode MonitorMode { get; set; } = MonitorMode.Studio;

    public double FadeInMs { get; set; }
    public double FadeOutMs { get; set; }
    public double PostGapSilenceMs { get; set; }

    /// <summary>Tags written into the exported file; null writes none.</summary>
    public TrackMetadata? Metadata { get; set; }

    /// <summary>
    /// Deep copy through the shared JSON form, so no list or sub-object is shared with the
    /// original.
    /// </summary>
    public MasteringParams Clone() =>
        JsonSerializer.Deserialize<MasteringParams>(JsonSerializer.Serialize(this, QuaneVoJson.Options), QuaneVoJson.Options)!;
}

/// <summary>One band of the parametric EQ.</summary>
public sealed class EqBandConfig
{
    public bool Enabled { get; set; } = true;
    public EqFilterType FilterType { get; set; } = EqFilterType.Bell;
    public ChannelMode ChannelMode { get; set; } = ChannelMode.Stereo;
    public FilterSlope Slope { get; set; } = FilterSlope.Db12;
    public double FreqHz { get; set; } = 1000.0;
    public double GainDb { get; set; }
    public double Q { get; set; } = 0.7;
    /// <summary>
    /// Dynamic band: the gain moves from <see cref="GainDb"/> toward GainDb + DynamicRangeDb as the
    /// level in the band rises above DynamicThresholdDb.
    /// </summary>
    public bool DynamicEnabled { get; set; }
    public double DynamicThresholdDb { get; set; } = -18.0;
    public double DynamicRangeDb { get; set; }

    /// <summary>
    /// The eight flat bands matching the App's default labels: Low, Mud, Mid, Presence, De-Harsh,
    /// Side Air, Air and Tilt.
    /// </summary>
    public static List<EqBandConfig> CreateDefaultBands() =>
    [
        new() { FilterType = EqFilterType.LowShelf, FreqHz = 80.0, Q = 0.7 },
        new() { FilterType = EqFilterType.Bell, FreqHz = 300.0, Q = 1.0 },
        new() { FilterType = EqFilterType.Bell, FreqHz = 1000.0, Q = 1.0 },
        new() { FilterType = EqFilterType.Bell, FreqHz = 3000.0, Q = 1.0 },
        new() { FilterType = EqFilterType.Bell, FreqHz = 6500.0, Q = 2.0 },
        new() { FilterType = EqFilterType.HighShelf, ChannelMode = ChannelMode.Side, FreqHz = 10000.0, Q = 0.7 },
        new() { FilterType = EqFilterType.HighShelf, FreqHz = 12000.0, Q = 0.7 },
        new() { FilterType = EqFilterType.TiltShelf, FreqHz = 1000.0, Q = 0.7 },
    ];
}

/// <summary>The four-band multiband compressor section.</summary>
public sealed class MultibandConfig
{
    public bool Enabled { get; set; }
    /// <summary>Split points between neighbouring bands, low to high.</summary>
    public List<double> CrossoverHz { get; set; } = [120.0, 900.0, 4800.0];
    public double Mix { get; set; } = 1.0;
    /// <summary>Sub/bass, low-mid, high-mid and air, in that order.</summary>
    public List<MultibandBandConfig> Bands { get; set; } =
    [
        new() { ThresholdDb = -20.0, Ratio = 2.0, AttackMs = 30.0, ReleaseMs = 200.0 },
        new() { ThresholdDb = -20.0, Ratio = 2.0, AttackMs = 20.0, ReleaseMs = 150.0 },
        new() { ThresholdDb = -20.0, Ratio = 2.0, AttackMs = 10.0, ReleaseMs = 100.0 },
        new() { ThresholdDb = -20.0, Ratio = 2.0, AttackMs = 5.0, ReleaseMs = 80.0 },
    ];
}

/// <summary>One band strip of the multiband compressor.</summary>
public sealed class MultibandBandConfig
{
    public bool Enabled { get; set; } = true;
    public bool Solo { get; set; }
    public double ThresholdDb { get; set; } = -20.0;
    public double Ratio { get; set; } = 2.0;
    public double AttackMs { get; set; } = 10.0;
    public double ReleaseMs { get; set; } = 100.0;
    public double MakeupDb { get; set; }
    public double KneeDb { get; set; } = 6.0;
}

/// <summary>Per-stem gain, mute and solo of the stem rebalance section; off and flat by default.</summary>
public sealed class StemRebalanceConfig
{
    public bool Enabled { get; set; }
    public double VocalsDb { get; set; }
    public double DrumsDb { get; set; }
    public double BassDb { get; set; }
    public double OtherDb { get; set; }
    public bool VocalsMute { get; set; }
    public bool DrumsMute { get; set; }
    public bool BassMute { get; set; }
    public bool OtherMute { get; set; }
    public bool VocalsSolo { get; set; }
    public bool DrumsSolo { get; set; }
    public bool BassSolo { get; set; }
    public bool OtherSolo { get; set; }
}

/// <summary>Tags written into an exported file.</summary>
public sealed class TrackMetadata
{
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string Isrc { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public ushort TrackNumber { get; set; }

    /// <summary>
    /// True when no identifying tag is set; the comment alone (always filled by the App) does not
    /// count.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Title)
        && string.IsNullOrWhiteSpace(Artist)
        && string.IsNullOrWhiteSpace(Album)
        && string.IsNullOrWhiteSpace(Year)
        && string.IsNullOrWhiteSpace(Isrc)
        && TrackNumber == 0;
}
