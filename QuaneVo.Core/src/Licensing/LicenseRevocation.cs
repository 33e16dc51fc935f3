/*
 * Builds and checks signed lists of revoked license fingerprints. A list is a prefix, a Base64Url
 * JSON payload, one dot, and a Base64Url ES256 signature computed over a domain prefix followed by
 * the payload bytes. Verify checks that shape and accepts a signature under either domain prefix.
 * Only then does it parse the payload and apply the schema, product, rollback and future-date
 * checks, in that order. The Fingerprint methods produce the hashed IDs that a payload lists.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneVo.Core.Licensing;

public static class LicenseRevocation
{
    public const string Prefix = "LF-REV1.";
    public const string LegacyPrefix = "SM-REV1.";

    private static readonly byte[] DomainPrefixBytes =
        Encoding.ASCII.GetBytes("studiomaster-revocations-v1\n");
    private static readonly byte[] QuaneVoDomainPrefixBytes =
        Encoding.ASCII.GetBytes("quanevo-revocations-v1\n");
    /// <summary>
    /// IssuedUtc may be up to two days after the verifier's clock; anything later is rejected.
    /// </summary>
    private static readonly TimeSpan MaxFutureDrift = TimeSpan.FromDays(2);
    /// <summary>
    /// Caps both the trimmed list length and the encoded payload length before any decoding work.
    /// </summary>
    private const int MaxChars = 1024 * 1024;

    /// <summary>Fingerprint that revokes every issue of a key.</summary>
    public static string FingerprintAll(string keyId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        // The ID is trimmed and upper-cased, so ' ab-12 ' and 'AB-12' give the same fingerprint;
        // because no instant is part of the input, it matches every issue of the key.
        var bytes = $"studiomaster-revoked-all:{keyId.Trim().ToUpperInvariant()}";
        return Sha256Hex128(bytes);
    }

    /// <summary>Precise fingerprint bound to a specific updates-until instant.</summary>
    public static string FingerprintSingle(string keyId, DateTimeOffset updatesUntilUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        // Only whole Unix seconds are hashed, so two instants within the same second give the same
        // fingerprint.
        var bytes = $"studiomaster-revoked:{keyId.Trim().ToUpperInvariant()}|{updatesUntilUtc.ToUnixTimeSeconds()}";
        return Sha256Hex128(bytes);
    }

    /// <summary>QuaneVo domain fingerprint that revokes every issue of a key.</summary>
    public static string FingerprintAllQuaneVo(string keyId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        // The leading label differs from the one in FingerprintAll, so the two domains give
        // different fingerprints for the same ID.
        var bytes = $"quanevo-revoked-all:{keyId.Trim().ToUpperInvariant()}";
        return Sha256Hex128(bytes);
    }

    /// <summary>Precise QuaneVo domain fingerprint bound to a specific updates-until instant.</summary>
    public static string FingerprintSingleQuaneVo(string keyId, DateTimeOffset updatesUntilUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        var bytes = $"quanevo-revoked:{keyId.Trim().ToUpperInvariant()}|{updatesUntilUtc.ToUnixTimeSeconds()}";
        return Sha256Hex128(bytes);
    }

    public static byte[] BuildSigningBytes(byte[] payloadBytes) =>
        BuildSigningBytes(payloadBytes, DomainPrefixBytes);

    public static byte[] BuildQuaneVoSigningBytes(byte[] payloadBytes) =>
        BuildSigningBytes(payloadBytes, QuaneVoDomainPrefixBytes);

    /// <summary>
    /// Copies into a fresh array and leaves payloadBytes unchanged.
    /// </summary>
    private static byte[] BuildSigningBytes(byte[] payloadBytes, byte[] prefix)
    {
        var result = new byte[prefix.Length + payloadBytes.Length];
        prefix.CopyTo(result, 0);
        payloadBytes.CopyTo(result, prefix.Length);
        return result;
    }

    public static string Sign(RevocationListPayload payload, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(privateKey);

        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, LicenseCrypto.PayloadJsonOptions);
        var signingBytes = BuildSigningBytes(payloadBytes);
        // The fixed-field format is r followed by s; for a P-256 key that is the 64 bytes Verify
        // requires.
        var signature = privateKey.SignData(signingBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return Prefix + LicenseCrypto.Base64UrlEncode(payloadBytes) + "." + LicenseCrypto.Base64UrlEncode(signature);
    }

    public static RevocationVerificationResult Verify(string rawList, ReadOnlySpan<byte> publicKeySpki, DateTimeOffset? nowUtc = null, long minAcceptedVersionMs = 0)
    {
        if (string.IsNullOrWhiteSpace(rawList))
            return new RevocationVerificationResult(false, null, "Empty revocation list.");

        // A leading byte-order-mark character is removed before whitespace trimming, so it cannot
        // break the prefix match.
        var compact = rawList.TrimStart('\uFEFF').Trim();

        // Both the current and the legacy prefix are accepted.
        string? literalPrefix = null;
        if (compact.StartsWith(Prefix, StringComparison.Ordinal))
            literalPrefix = Prefix;
        else if (compact.StartsWith(LegacyPrefix, StringComparison.Ordinal))
            literalPrefix = LegacyPrefix;

        if (compact.Length > MaxChars || literalPrefix is null)
            return new RevocationVerificationResult(false, null, $"Invalid revocation list prefix (expected {Prefix} or {LegacyPrefix}).");

        var data = compact[literalPrefix.Length..];
        var dot = data.IndexOf('.');
        // Requires exactly one dot with text on both sides: 'abc.def' (dot at 3) passes, while
        // '.def', 'abc.' and 'a.b.c' fail.
        if (dot <= 0 || dot >= data.Length - 1 || data.IndexOf('.', dot + 1) >= 0)
            return new RevocationVerificationResult(false, null, "Malformed revocation list structure.");

        if (!TryDecodeBounded(data[..dot], out var payloadBytes) || !LicenseCrypto.TryBase64UrlDecode(data[(dot + 1)..], out var signatureBytes))
            return new RevocationVerificationResult(false, null, "Invalid Base64Url encoding in revocation list.");

        if (signatureBytes.Length != 64)
            return new RevocationVerificationResult(false, null, "Invalid ES256 signature length.");

        var signingBytes = BuildSigningBytes(payloadBytes);
        var signingBytesQuaneVo = BuildQuaneVoSigningBytes(payloadBytes);
        // A signature under either domain prefix is accepted.
        if (!LicenseCrypto.VerifySignature(signingBytes, signatureBytes, publicKeySpki) &&
            !LicenseCrypto.VerifySignature(signingBytesQuaneVo, signatureBytes, publicKeySpki))
            return new RevocationVerificationResult(false, null, "Revocation list ES256 signature verification failed.");

        RevocationListPayload? rawPayload;
        try
        {
            // Parsed only after the signature has passed; JSON and unsupported-type errors become
            // a failed result, and other exceptions propagate.
            rawPayload = JsonSerializer.Deserialize<RevocationListPayload>(payloadBytes, LicenseCrypto.PayloadJsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return new RevocationVerificationResult(false, null, "Signed revocation list is not valid JSON.");
        }

        // A null result, such as one from a JSON literal null, is rejected here with the same
        // message as a wrong schema or product.
        if (rawPayload is null || rawPayload.SchemaVersion != 1 || !LicenseCrypto.IsSupportedProduct(rawPayload.Product))
            return new RevocationVerificationResult(false, null, "Unsupported revocation list schema or product.");

        if (rawPayload.IssuedUtc == default)
            return new RevocationVerificationResult(false, null, "Revocation list missing valid issued_utc timestamp.");

        // Replaces a missing list with an empty one so callers can enumerate Ids without a null
        // check.
        rawPayload.Ids ??= new List<string>();

        // Equal versions pass, and the default floor of 0 accepts any non-negative version.
        if (rawPayload.Version < minAcceptedVersionMs)
            return new RevocationVerificationResult(false, null, "Revocation list rejected: rollback to older version.");

        var now = nowUtc ?? DateTimeOffset.UtcNow;
        // The comparison is strictly greater, so an IssuedUtc exactly two days ahead is still
        // accepted.
        if (rawPayload.IssuedUtc > now + MaxFutureDrift)
            return new RevocationVerificationResult(false, null, "Revocation list rejected: issued too far in the future.");

        return new RevocationVerificationResult(true, rawPayload, null);
    }

    private static bool TryDecodeBounded(string s, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrEmpty(s) || s.Length > MaxChars) return false;
        foreach (var ch in s)
        {
            // Rejects any character outside the URL-safe alphabet, such as '=' padding or
            // whitespace, before the library check runs.
            if (!(ch is >= 'A' and <= 'Z' || ch is >= 'a' and <= 'z' || ch is >= '0' and <= '9' || ch == '-' || ch == '_'))
                return false;
        }
        // IsValid reports the exact decoded length: 4 chars give 3 bytes and 6 chars give 4. The
        // buffer is sized to fit, and a short write counts as failure.
        if (!Base64Url.IsValid(s.AsSpan(), out var expected)) return false;
        var decoded = new byte[expected];
        if (!Base64Url.TryDecodeFromChars(s.AsSpan(), decoded, out var written) || written != expected) return false;
        bytes = decoded;
        return true;
    }

    private static string Sha256Hex128(string input)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Keeps the first 16 of the 32 hash bytes, giving 32 lowercase hex characters.
        return Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }
}
