namespace QuaneVo.Core.Licensing;

/// <summary>Verified revocation blob: signature and parse OK.</summary>
public sealed record RevocationVerificationResult(bool IsValid, RevocationListPayload? Payload, string? ErrorMessage = null);
