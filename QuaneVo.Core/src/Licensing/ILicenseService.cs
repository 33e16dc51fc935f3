/*
 * Holds the current license status and changes it by validating or activating a key, reloading
 * from disk, applying revoked fingerprints or clearing the license; validation and activation each
 * return a status.
 */
namespace QuaneVo.Core.Licensing;

public interface ILicenseService
{
    LicenseStatus CurrentStatus { get; }
    LicenseStatus ValidateKey(string licenseKey);
    LicenseStatus ActivateKey(string licenseKey);
    void ReloadFromDisk();
    void ApplyRevokedFingerprints(IEnumerable<string> revokedIds);
    void ClearLicense();
}
