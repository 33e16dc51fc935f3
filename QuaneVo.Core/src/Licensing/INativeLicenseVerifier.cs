/*
 * Verifies a raw license key and a raw revocation list, each optionally against a public key given
 * as SPKI DER bytes. Key checks can also take a build time and extra revoked key ids, and list
 * checks can take the current time and a minimum accepted version.
 */
namespace QuaneVo.Core.Licensing;

public interface INativeLicenseVerifier
{
    LicenseVerificationResult Verify(
        string rawKey,
        byte[]? publicKeySpkiDer = null,
        DateTimeOffset? appBuildUtc = null,
        IReadOnlyCollection<string>? extraRevokedKeyIds = null);

    RevocationVerificationResult VerifyRevocationList(
        string rawList,
        byte[]? publicKeySpkiDer = null,
        DateTimeOffset? nowUtc = null,
        long minAcceptedVersionMs = 0);
}
