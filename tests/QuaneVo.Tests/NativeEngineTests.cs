/*
 * The mastering engine as the program creates it (QuaneVoEngine over the native stand-in) on WAV
 * files the tests write: loading and measuring, the EQ curve, preview and export; and the album and
 * single exports built on it.
 */
using System.Text;
using QuaneVo.Core.Album;
using QuaneVo.Core.Export;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using QuaneVo.NativeInterop;

namespace QuaneVo.Tests;

/// <summary>
/// Each test builds its own QuaneVoEngine in a using declaration, so the engine is disposed when
/// the test method ends.
/// </summary>
public class NativeEngineTests
{
    [Fact]
    public void Load_measures_the_file_a_bell_band_shapes_the_curve_and_preview_follows_the_target()
    {
        using var engine = new QuaneVoEngine();
        // WriteSineWav's defaults give a 2-second, 440 Hz, 16-bit stereo sine at 44100 Hz with
        // amplitude 0.5, which is what the next assertions expect.
        var report = engine.LoadFile(TestEnvironment.WriteSineWav(Path.Combine(TestEnvironment.NewFolder(), "a.wav")));
        Assert.Equal(2.0, report.SourceInfo!.DurationSecs, 3);
        Assert.Equal((44100u, (ushort)2, (ushort?)16), (report.SourceInfo.SampleRate, report.SourceInfo.Channels, report.SourceInfo.BitDepth));
        // An amplitude of 0.5 is 20·log10(0.5) ≈ -6.02 dBFS; the window also allows for the
        // sampled sine not landing exactly on its crest.
        Assert.InRange(report.SamplePeakDbfs, -6.1, -5.95);
        Assert.NotEmpty(report.WaveformPeaks);

        var p = new MasteringParams();
        // Only band index 2 is changed, to a +6 dB bell at 2 kHz with Q 1, so that bell should be
        // the curve's highest point.
        p.EqBands[2] = new EqBandConfig { FilterType = EqFilterType.Bell, FreqHz = 2000, GainDb = 6, Q = 1 };
        var curve = engine.UpdateParams(p);
        // IndexOf finds the first point that holds the maximum value, which gives the position of
        // the bell's peak on the FreqsHz grid.
        int top = curve.StereoDb.IndexOf(curve.StereoDb.Max());
        // The curve is sampled at discrete FreqsHz points, so the peak is checked against a window
        // around 2000 Hz and 6 dB rather than an exact value.
        Assert.InRange(curve.FreqsHz[top], 1800f, 2200f);
        Assert.InRange(curve.StereoDb[top], 5.5f, 6.5f);

        p.LimiterTargetLufs = -20;
        // Only LimiterTargetLufs differs between the two previews, so any loudness difference
        // comes from the limiter target.
        var quiet = engine.PreviewAnalyze(p).After.IntegratedLufs;
        p.LimiterTargetLufs = -12;
        var loud = engine.PreviewAnalyze(p).After;
        // The targets are 8 dB apart (-20 to -12), and at least 5 dB of that must show in the
        // measured result; the message prints both values if the check fails.
        Assert.True(loud.IntegratedLufs > quiet + 5, $"{quiet} -> {loud.IntegratedLufs}");
        // Raising the loudness must not push the true peak above the ceiling that MasteringParams
        // holds by default.
        Assert.True(loud.TruePeakDbtp <= p.LimiterCeilingDbtp);
    }

    [Fact]
    public void Export_writes_a_16_bit_44k1_wav_and_a_flac_that_read_back()
    {
        var dir = TestEnvironment.NewFolder();
        using var engine = new QuaneVoEngine();
        // The source is written at 48000 Hz, so exporting at TargetSampleRate 44100 needs a rate
        // change.
        engine.LoadFile(TestEnvironment.WriteSineWav(Path.Combine(dir, "src.wav"), sampleRate: 48000));
        var p = new MasteringParams { ExportBitDepth = BitDepth.Pcm16, TargetSampleRate = 44100, DitherMode = DitherMode.Tpdf, LimiterTargetLufs = -14 };
        var wav = engine.ExportMaster(p, Path.Combine(dir, "out.wav"));
        Assert.Equal((44100u, BitDepth.Pcm16, ExportFormat.Wav), (wav.OutputSampleRate, wav.OutputBitDepth, wav.OutputFormat));
        var header = File.ReadAllBytes(wav.OutputPath);
        Assert.Equal("WAVE", Encoding.ASCII.GetString(header, 8, 4));
        // In this RIFF layout the channel count sits at byte 22, the sample rate at byte 24 and
        // the bits per sample at byte 34, the same offsets WriteSineWav writes.
        Assert.Equal((2, 44100, 16), (BitConverter.ToInt16(header, 22), BitConverter.ToInt32(header, 24), BitConverter.ToInt16(header, 34)));

        p.ExportFormat = ExportFormat.Flac;
        p.ExportBitDepth = BitDepth.Pcm24;
        // With no target rate, the FLAC export stays at the 48000 Hz source rate, as the read-back
        // checks.
        p.TargetSampleRate = null;
        var flac = engine.ExportMaster(p, Path.Combine(dir, "out.flac"));
        // A FLAC stream begins with the four ASCII bytes "fLaC".
        Assert.Equal("fLaC", Encoding.ASCII.GetString(File.ReadAllBytes(flac.OutputPath), 0, 4));
        // A second engine measures the exported file, leaving the first engine's loaded source as
        // it was.
        using var check = new QuaneVoEngine();
        var back = check.LoadFile(flac.OutputPath);
        Assert.Equal(("FLAC", 48000u, (ushort?)24), (back.SourceInfo!.Format, back.SourceInfo.SampleRate, back.SourceInfo.BitDepth));
        Assert.Equal(2.0, back.SourceInfo.DurationSecs, 2);
        // The -14 LUFS target set above must hold within half a dB after encoding.
        Assert.InRange(back.IntegratedLufs, -14.5, -13.5);
    }

    [Fact]
    public async Task Album_batch_and_single_export_run_on_the_real_engine()
    {
        var dir = TestEnvironment.NewFolder();
        var albumDir = Path.Combine(dir, "album");
        using var engine = new QuaneVoEngine();
        AlbumTrackSpec[] tracks =
        [
            new() { FilePath = TestEnvironment.WriteSineWav(Path.Combine(dir, "one.wav")), Title = "One" },
            new() { FilePath = TestEnvironment.WriteSineWav(Path.Combine(dir, "two.wav"), freqHz: 220), Title = "Two", FadeOutMs = 500, PostGapSilenceMs = 1000 },
        ];
        var album = await new AlbumBatchService(engine).ExportAlbumAsync(tracks, new MasteringParams(),
            new AlbumExportOptions(albumDir, "LP", "Band", "2026", -14, -1, 44100, ExportFormat.Flac, BitDepth.Pcm24, DitherMode.None));
        Assert.Equal(2, album.Tracks.Count);
        foreach (var t in album.Tracks)
        {
            Assert.True(File.Exists(t.OutputFilePath));
            // Each exported track gets a .qc.md file next to it with the same base name.
            Assert.True(File.Exists(Path.ChangeExtension(t.OutputFilePath, ".qc.md")));
            Assert.InRange(t.Report.After.IntegratedLufs, -15, -13);
        }
        // Track two is 2.0 s of source plus 1000 ms of post-gap silence, giving 3.0 s; the 500 ms
        // fade-out does not add length.
        Assert.Equal(3.0, album.Tracks[1].Report.After.SourceInfo!.DurationSecs, 2);
        Assert.True(File.Exists(album.AlbumQcMarkdownPath));
        // The manifest names the second track file with a two-digit index, the artist and the
        // title.
        Assert.Contains("02 - Band - Two.flac", File.ReadAllText(album.ManifestJsonPath!));

        // The single export works on whatever the engine has loaded, so track one is loaded first.
        engine.LoadFile(tracks[0].FilePath);
        var singlePath = Path.Combine(dir, "single.wav");
        var single = await new DistributionExportService(engine, new JsonLocalizationService("en", null, false))
            .ExportSingleAsync(new MasteringParams(), singlePath, new SingleExportOptions(true, false, false));
        Assert.True(File.Exists(singlePath));
        // With these option flags, the only extra file is the QC Markdown next to the single.
        Assert.Equal([Path.ChangeExtension(singlePath, ".qc.md")], single.Extras);
        Assert.Equal(singlePath, single.Report.OutputPath);
    }
}
