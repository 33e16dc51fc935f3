/*
 * The outcome of checking a licence key: the validation status, the parsed payload when the
 * signature held, and an error text. IsActive and EffectiveEdition derive what the licence
 * service needs from them.
 */
namespace QuaneVo.Core.Licensing;

public sealed record LicenseVerificationResult(
    LicenseValidationStatus Status,
    LicensePayload? Payload,
    string? ErrorDetail)
{
    /// <summary>True only for a valid key that carries its payload.</summary>
    public bool IsActive => Status == LicenseValidationStatus.Valid && Payload is not null;

    /// <summary>
    /// Edition named by the payload tier (standard, pro or studio, any case); anything else, or no
    /// payload, is Evaluation.
    /// </summary>
    public LicenseEdition EffectiveEdition => Payload?.Tier?.Trim().ToLowerInvariant() switch
    {
        "standard" => LicenseEdition.Standard,
        "pro" => LicenseEdition.Pro,
        "studio" => LicenseEdition.Studio,
        _ => LicenseEdition.Evaluation,
    };
}
