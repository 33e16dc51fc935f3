/*
 * The licence gate, key verification and the offline trial refuse what they must.
 */
using System.Text;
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
        for (int i = 0; i < 3; i++) Assert.True(trial.TryConsumeExportTrial(false, out _));
        Assert.False(trial.TryConsumeExportTrial(false, out var spent));
        Assert.Equal(0, spent.ExportTrialsRemaining);

        var dir2 = TestEnvironment.NewFolder();
        Assert.True(new OfflineTrialStateService(dir2).TryConsumeExportTrial(false, out _));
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
    public void Gate_refuses_pro_features_without_activation()
    {
        var gate = new LicenseFeatureGate(new OfflineLicenseService(storageDirectory: TestEnvironment.NewFolder()));
        Assert.False(gate.IsProUnlocked);
        var master = gate.Evaluate(ProFeature.LosslessMasterExport);
        Assert.False(master.IsAllowed);
        Assert.Equal("ProGate.ExportMaster", master.ReasonKey);
        Assert.Equal("ProGate.ExportPack", gate.Evaluate(ProFeature.DistributionPackExport).ReasonKey);
    }

    [Fact]
    public void Verify_refuses_garbage_keys()
    {
        var key = LicenseCrypto.DefaultPublicKeySpki;
        Assert.Equal(LicenseValidationStatus.InvalidFormat, LicenseCrypto.Verify("hello", key).Status);
        Assert.Equal(LicenseValidationStatus.InvalidFormat, LicenseCrypto.Verify("LF1-abc.def.ghi", key).Status);

        // Well-formed payload with a random signature.
        var payload = Encoding.UTF8.GetBytes("{\"v\":1,\"product\":\"quanevo\",\"keyId\":\"k1\",\"tier\":\"pro\",\"issuedUtc\":\"2026-01-01T00:00:00Z\",\"updatesUntilUtc\":\"2099-01-01T00:00:00Z\"}");
        var forged = "LF1-" + LicenseCrypto.Base64UrlEncode(payload) + "." + LicenseCrypto.Base64UrlEncode(new byte[64]);
        var result = LicenseCrypto.Verify(forged, key);
        Assert.Equal(LicenseValidationStatus.InvalidSignature, result.Status);
        Assert.False(result.IsActive);
    }
}
