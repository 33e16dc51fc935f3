/*
 * Core jobs not covered elsewhere: preferences and recent files on disk, the localized preset,
 * genre and character catalogues, and the licence, trial and revocation refusals (no key is made).
 */
using System.Text;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Models;
using QuaneVo.Core.Presets;
using QuaneVo.Core.Projects;
using Xunit;

namespace QuaneVo.Tests;

/// <summary>
/// Each store and service gets a fresh folder from TestEnvironment.NewFolder, so the licence, trial
/// and preference tests start from no files.
/// </summary>
public class CoreJobsTests
{
    [Fact]
    public void Preferences_round_trip_and_recent_files_keep_the_six_latest_first()
    {
        var dir = TestEnvironment.NewFolder();
        var prefs = new UserPreferencesStore(dir).Load();
        prefs.Language = "es";
        prefs.TelemetryOptOut = true;
        // Adds seven paths, a through g, then /M/C.WAV, which differs from /m/c.wav only in case,
        // and then a blank path.
        foreach (var f in "abcdefg") prefs.AddRecentFile($"/m/{f}.wav");
        prefs.AddRecentFile("/M/C.WAV");
        prefs.AddRecentFile(" ");
        new UserPreferencesStore(dir).Save(prefs);

        var back = new UserPreferencesStore(dir).Load();
        Assert.Equal("es", back.Language);
        Assert.True(back.TelemetryOptOut);
        // After a through g the list reads g f e d c b a. /M/C.WAV replaces c regardless of case
        // and moves to the front with its new spelling. The blank path is dropped. Keeping six
        // entries drops a, the oldest, which leaves C g f e d b.
        Assert.Equal(["/M/C.WAV", "/m/g.wav", "/m/f.wav", "/m/e.wav", "/m/d.wav", "/m/b.wav"], back.RecentFiles);

        // Text that does not parse as JSON loads as the defaults, and the default language is fr.
        File.WriteAllText(Path.Combine(dir, "user_prefs.json"), "{ broken");
        Assert.Equal("fr", new UserPreferencesStore(dir).Load().Language);
    }

    /// <summary>
    /// Ids must come in the same order in fr, en and es. Each pair of languages must have different
    /// name lists, and one differing name is enough for that.
    /// </summary>
    private static void AssertLocalized<T>(Func<string, IReadOnlyList<T>> get, Func<T, string> id, Func<T, string> name)
    {
        var (fr, en, es) = (get("fr"), get("en"), get("es"));
        Assert.Equal(en.Select(id), fr.Select(id));
        Assert.Equal(en.Select(id), es.Select(id));
        Assert.NotEqual(en.Select(name), fr.Select(name));
        Assert.NotEqual(en.Select(name), es.Select(name));
        Assert.NotEqual(fr.Select(name), es.Select(name));
    }

    [Fact]
    public void Presets_genres_and_characters_are_localized_and_found_by_id()
    {
        AssertLocalized(PlatformPresets.GetLocalized, p => p.Id, p => p.Name);
        AssertLocalized(GenreProfiles.GetLocalized, g => g.Id, g => g.Name);
        AssertLocalized(CharacterProfiles.GetLocalized, c => c.Id, c => c.Name);
        // The loudness, true-peak and bit-depth targets must be identical whichever language the
        // list is built in.
        Assert.Equal(PlatformPresets.GetLocalized("en").Select(p => (p.TargetLufs, p.MaxTruePeakDbtp, p.RecommendedBitDepth)),
                     PlatformPresets.GetLocalized("es").Select(p => (p.TargetLufs, p.MaxTruePeakDbtp, p.RecommendedBitDepth)));

        // The base params of Spotify_Loud carry a -10.5 LUFS target, a -2 dBTP ceiling and a 55 ms
        // limiter release.
        var loud = PlatformPresets.GetById("Spotify_Loud", "es").CreateBaseParams();
        Assert.Equal((-10.5, -2.0, 55.0), (loud.LimiterTargetLufs, loud.LimiterCeilingDbtp, loud.LimiterReleaseMs));
        var cd = PlatformPresets.GetById("cd_distributor", "en").CreateBaseParams();
        Assert.Equal((-12.0, -1.0, BitDepth.Pcm16, DitherMode.TpdfNoiseShaped), (cd.LimiterTargetLufs, cd.LimiterCeilingDbtp, cd.ExportBitDepth, cd.DitherMode));
        // An unknown id returns spotify_standard instead of failing.
        Assert.Equal("spotify_standard", PlatformPresets.GetById("nope", "fr").Id);

        // CLASSICAL finds the classical entry regardless of case, and the result equals the item
        // the Spanish list holds.
        Assert.Equal(GenreProfiles.GetLocalized("es").Single(g => g.Id == "classical"), GenreProfiles.GetById("CLASSICAL", "es"));
        // With no language argument, the name asserted is the French one.
        Assert.Equal("Punchy / Moderne", CharacterProfiles.GetById("PUNCHY").Name);
    }

    [Fact]
    public void Unsigned_key_is_refused_not_stored_and_a_bad_stored_key_loads_as_evaluation()
    {
        var dir = TestEnvironment.NewFolder();
        var service = new OfflineLicenseService(storageDirectory: dir);
        // The key is built as LF1-, then a Base64Url JSON payload, a dot, and a Base64Url 64-byte
        // signature. Its structure is well formed, and the signature does not verify against the
        // default public key.
        var payload = Encoding.UTF8.GetBytes("{\"v\":1,\"product\":\"quanevo\",\"keyId\":\"k1\",\"tier\":\"pro\",\"issuedUtc\":\"2026-01-01T00:00:00Z\",\"updatesUntilUtc\":\"2099-01-01T00:00:00Z\"}");
        var status = service.ActivateKey("LF1-" + LicenseCrypto.Base64UrlEncode(payload) + "." + LicenseCrypto.Base64UrlEncode(new byte[64]));
        Assert.False(status.IsActivated);
        // A refused key leaves the edition at Evaluation and writes no license.smlic.
        Assert.Equal(LicenseValidationStatus.InvalidSignature, status.ValidationStatus);
        Assert.Equal(LicenseEdition.Evaluation, service.CurrentStatus.Edition);
        Assert.False(File.Exists(Path.Combine(dir, "license.smlic")));

        // A stored file that cannot be read as a key loads as Evaluation with InvalidFormat
        // instead of throwing.
        File.WriteAllText(Path.Combine(dir, "license.smlic"), "garbage");
        var loaded = new OfflineLicenseService(storageDirectory: dir).CurrentStatus;
        Assert.False(loaded.IsActivated);
        Assert.Equal(LicenseEdition.Evaluation, loaded.Edition);
        Assert.Equal(LicenseValidationStatus.InvalidFormat, loaded.ValidationStatus);
    }

    [Theory]
    [InlineData(ProFeature.AlbumBatchExport, "ProGate.AlbumBatch")]
    [InlineData(ProFeature.UnlimitedSessionSave, "ProGate.SessionSave")]
    [InlineData(ProFeature.NeuralStemPacks, "ProGate.NeuralStemPacks")]
    public void Gate_refuses_each_remaining_pro_feature_with_its_reason(ProFeature feature, string reasonKey)
    {
        // A fresh folder means no stored licence, so each feature is judged in evaluation and
        // refused with its own localization key.
        var decision = new LicenseFeatureGate(new OfflineLicenseService(storageDirectory: TestEnvironment.NewFolder())).Evaluate(feature);
        Assert.False(decision.IsAllowed);
        Assert.Equal(reasonKey, decision.ReasonKey);
    }

    [Fact]
    public void Stem_cuts_stop_after_ten_and_the_count_survives_a_restart()
    {
        var dir = TestEnvironment.NewFolder();
        var trial = new OfflineTrialStateService(dir);
        // Ten stem cuts succeed, and the eleventh fails and reports zero left. Every call in this
        // test passes false.
        for (int i = 0; i < 10; i++) Assert.True(trial.TryConsumeStemCutTrial(false, out _));
        Assert.False(trial.TryConsumeStemCutTrial(false, out var spent));
        Assert.Equal(0, spent.StemCutTrialsRemaining);

        // A new service on the same folder reads the spent count back from disk. Exports keep
        // their own counter, so one export still succeeds and leaves 2 of the 3 allowed.
        var restarted = new OfflineTrialStateService(dir);
        Assert.False(restarted.TryConsumeStemCutTrial(false, out _));
        Assert.True(restarted.TryConsumeExportTrial(false, out var exports));
        Assert.Equal(2, exports.ExportTrialsRemaining);
    }

    [Fact]
    public void Revocation_list_that_is_malformed_or_unsigned_is_refused()
    {
        // The real default public key is used, so each failure below comes from the list, not the
        // key.
        var key = LicenseCrypto.DefaultPublicKeySpki;
        var body = LicenseCrypto.Base64UrlEncode(Encoding.UTF8.GetBytes("{\"v\":1,\"version\":5,\"product\":\"quanevo\",\"ids\":[\"abc\"],\"issued_utc\":\"2026-01-01T00:00:00Z\"}"));
        var zeroSig = LicenseCrypto.Base64UrlEncode(new byte[64]);
        // Each case breaks one step of the check: blank input, a wrong prefix, a missing signature
        // part, an extra part, a character outside Base64Url, and a 10-byte signature. The last
        // two are well-formed lists under the current and the legacy prefix whose signature does
        // not verify. Reason is a substring expected in the error message.
        var cases = new (string List, string Reason)[]
        {
            ("  ", "Empty"),
            ("XX-REV1." + body + "." + zeroSig, "prefix"),
            (LicenseRevocation.Prefix + body, "Malformed"),
            (LicenseRevocation.Prefix + body + "." + zeroSig + ".x", "Malformed"),
            (LicenseRevocation.Prefix + body + "=." + zeroSig, "Base64Url"),
            (LicenseRevocation.Prefix + body + "." + LicenseCrypto.Base64UrlEncode(new byte[10]), "signature length"),
            (LicenseRevocation.Prefix + body + "." + zeroSig, "signature verification"),
            (LicenseRevocation.LegacyPrefix + body + "." + zeroSig, "signature verification"),
        };
        foreach (var (list, reason) in cases)
        {
            // Every refusal has IsValid false, no payload, and an error message naming the step
            // that failed.
            var result = LicenseRevocation.Verify(list, key);
            Assert.False(result.IsValid, list);
            Assert.Null(result.Payload);
            Assert.Contains(reason, result.ErrorMessage);
        }
    }
}
