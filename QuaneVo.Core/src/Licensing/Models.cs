/*
 * Defines the licensing enums: validation outcomes, editions, the Pro features a gate evaluates,
 * and gate modes.
 */
namespace QuaneVo.Core.Licensing;

/// <summary>
/// Every value here is numbered explicitly, so reordering members keeps their numbers, and None,
/// being zero, is the value of an unset field.
/// </summary>
public enum LicenseValidationStatus
{
    None = 0,
    Valid = 1,
    UpdatesExpiredPerpetual = 2,
    InvalidFormat = 3,
    InvalidSignature = 4,
    UnsupportedProduct = 5,
    Corrupted = 6,
    IntegrityError = 7,
    Revoked = 8
}

public enum LicenseEdition
{
    Evaluation = 0,
    Standard = 1,
    Pro = 2,
    Studio = 3
}

public enum ProFeature
{
    LosslessMasterExport = 0,
    DistributionPackExport = 1,
    AlbumBatchExport = 2,
    UnlimitedSessionSave = 3,
    NeuralStemPacks = 4
}

public enum LicenseGateMode
{
    EvaluationOpen = 0,
    Enforced = 1,
    /// <summary>Lets every feature through; for test hosts only, never set by the app.</summary>
    BypassForTests = 2,
}
