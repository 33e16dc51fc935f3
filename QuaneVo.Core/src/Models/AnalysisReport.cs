/*
 * Plain data carriers for loudness measurement. SourceInfo describes the decoded input, and
 * AnalysisReport holds the measurements of one signal. PreviewAnalysisResult and ExportReport wrap
 * a processed report together with the limiter drive and safety trim that were applied.
 * ExportReport pairs a Before and an After report so the two can be compared.
 */
namespace QuaneVo.Core.Models;

public sealed class SourceInfo
{
    public string FilePath { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public uint SampleRate { get; set; }
    public ushort Channels { get; set; }
    public ushort? BitDepth { get; set; }
    public double DurationSecs { get; set; }
    public ulong TotalFrames { get; set; }
    public List<string> Warnings { get; set; } = new();
    public bool IsLossy { get; set; }
}

public sealed class AnalysisReport
{
    /// <summary>
    /// Unset loudness fields start at -70 LUFS and level fields at -120 dB. A report that was never
    /// filled therefore reads as near-silence rather than as 0, which would look like full scale.
    /// </summary>
    public double IntegratedLufs { get; set; } = -70.0;
    public double ShortTermMaxLufs { get; set; } = -70.0;
    public double MomentaryMaxLufs { get; set; } = -70.0;
    public double SamplePeakDbfs { get; set; } = -120.0;
    public double TruePeakDbtp { get; set; } = -120.0;
    public double RmsDbfs { get; set; } = -120.0;
    /// <summary>
    /// Defaults to 1.0, the value for identical channels, until a measurement replaces it.
    /// </summary>
    public double StereoCorrelation { get; set; } = 1.0;
    public SourceInfo? SourceInfo { get; set; }
    public double LoudnessRangeLu { get; set; }
    public double CrestFactorDb { get; set; }
    public double DcOffsetLeft { get; set; }
    public double DcOffsetRight { get; set; }
    public ulong ClippedSamples { get; set; }
    public List<float> SpectrumFreqsHz { get; set; } = new();
    public List<float> SpectrumDb { get; set; } = new();
    public List<float[]> WaveformPeaks { get; set; } = new();
    public double ChorusStartSecs { get; set; }
    public double ChorusEndSecs { get; set; }
    /// <summary>
    /// ChorusLufs shares the -70 default, while the chorus start and end default to 0 seconds.
    /// </summary>
    public double ChorusLufs { get; set; } = -70.0;
    public List<float> ChorusSpectrumDb { get; set; } = new();
}

public sealed class PreviewAnalysisResult
{
    public AnalysisReport After { get; set; } = new();
    public double AppliedLimiterDriveDb { get; set; }
    public double AppliedSafetyTrimDb { get; set; }
    public double LoudnessMatchDeltaDb { get; set; }
}

public sealed class ExportReport
{
    public AnalysisReport Before { get; set; } = new();
    public AnalysisReport After { get; set; } = new();
    public string OutputPath { get; set; } = string.Empty;
    public uint OutputSampleRate { get; set; }
    public BitDepth OutputBitDepth { get; set; }
    public ExportFormat OutputFormat { get; set; }
    public double AppliedLimiterDriveDb { get; set; }
    public double AppliedSafetyTrimDb { get; set; }
}
