/*
 * Key verification and the offline trial refuse what they must.
 */
using System.Text.Json.Nodes;
using QuaneVo.Core.Licensing;
using Xunit;

namespace QuaneVo.Tests;

public class LicensingTests
{
    [Fact]
    public void Trial_allows_three_exports_then_refuses_and_tampering_spends_it()
    {
        var dir = TestEnvironment.NewFolder();
        var trial = new OfflineTrialStateService(dir);
        // Three exports pass. The fourth fails and reports zero remaining.
        for (int i = 0; i < 3; i++) Assert.True(trial.TryConsumeExportTrial(false, out _));
        Assert.False(trial.TryConsumeExportTrial(false, out var spent));
        Assert.Equal(0, spent.ExportTrialsRemaining);

        var dir2 = TestEnvironment.NewFolder();
        Assert.True(new OfflineTrialStateService(dir2).TryConsumeExportTrial(false, out _));
        // One export is spent, then export_trial_uses is rewritten to 0 in trial_state.json. The
        // reloaded service does not give the trials back: exports are refused, and the days and
        // stem cuts left both read zero, so an edited file spends the whole trial.
        var file = Path.Combine(dir2, "trial_state.json");
        var node = JsonNode.Parse(File.ReadAllText(file))!;
        node["export_trial_uses"] = 0;
        File.WriteAllText(file, node.ToJsonString());
        var tampered = new OfflineTrialStateService(dir2);
        Assert.False(tampered.TryConsumeExportTrial(false, out var locked));
        Assert.Equal(0, locked.TrialDaysRemaining);
        Assert.Equal(0, locked.StemCutTrialsRemaining);
    }

    [Fact]
    public void Verify_refuses_garbage_keys()
    {
        // A key with the prefix but three parts instead of payload and signature.
        var result = LicenseCrypto.Verify("LF1-abc.def.ghi", LicenseCrypto.DefaultPublicKeySpki);
        // A prefixed key with three dot-separated parts fails on structure, with InvalidFormat and
        // this exact detail text.
        Assert.Equal(LicenseValidationStatus.InvalidFormat, result.Status);
        Assert.Equal("Malformed key structure.", result.ErrorDetail);
    }
}
