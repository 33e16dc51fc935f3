/*
 * Turns a pasted licence line into a LicenseVerificationResult and, for the offline issuer,
 * produces such lines. Verify compacts the paste, strips the prefix, splits payload from
 * signature, Base64Url-decodes both, and checks the ES256 signature over the exact payload bytes
 * with the given SPKI key. Only after that does it parse JSON into the lenient RawPayloadDto,
 * check the required fields, then revocation, product, tier and finally the update window against
 * the build time. Sign and SerializePayload use the same PayloadJsonOptions. The first failing
 * check decides the status, and later checks never run.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneVo.Core.Licensing;

/// <summary>
/// ECDSA P-256 verification and canonical payload checks. Air-gapped: public key bytes are embedded in the app.
/// </summary>
public static class LicenseCrypto
{
    /// <summary>QuaneVo Pro key line prefix (ASCII).</summary>
    public const string KeyPrefix = "LF1-";

    /// <summary>Legacy SM1 key prefix (accepted for verification & activation).</summary>
    public const string LegacyKeyPrefix = "SM1-";

    /// <summary>Product string inside signed payload.</summary>
    public const string ExpectedProduct = "quanevo";

    /// <summary>Legacy product string inside signed payload (accepted for verification).</summary>
    public const string LegacyExpectedProduct = "studiomaster";

    /// <summary>Returns true if the product string is one of the supported names (current or legacy).</summary>
    public static bool IsSupportedProduct(string product) =>
        string.Equals(product, ExpectedProduct, StringComparison.OrdinalIgnoreCase)
        || string.Equals(product, LegacyExpectedProduct, StringComparison.OrdinalIgnoreCase);

    /// <summary>Only schema version accepted by this client build.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>Hard cap on compacted ASCII key length before Base64 work (memory / abuse guard).</summary>
    public const int MaxKeyChars = 4096;

    /// <summary>Maximum Unicode chars read from paste; whitespace/BOM stripped during compaction (not counted toward MaxKeyChars).</summary>
    private const int MaxRawInputChars = 16 * 1024;

    /// <summary>Raw R||S for ES256</summary>
    private const int ExpectedP256SignatureBytes = 64;

    /// <summary>Embedded default verification key (SPKI, Base64).</summary>
    public const string DefaultPublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEeb5mfvncu6xVoGKVzocLBwKb/NstzijZWfKBWxb4F5hIOtp3JqPEZV2k+/wOEQiI/Re0SKaFVBlcR9CP+xDUuA==";

    /// <summary>Verification key: the build-time DER when provided, otherwise the embedded default.</summary>
    public static byte[] DefaultPublicKeySpki { get; } =
        BuildMetadata.CompiledPublicKeySpkiDer
        ?? Convert.FromBase64String(DefaultPublicKeySpkiBase64);

    /// <summary>
    /// OID string of the P-256 curve, compared ordinally with the curve of an imported key in
    /// IsValidP256Spki and VerifySignature, so a 256-bit key on any other curve is refused.
    /// </summary>
    private static readonly string NistP256Oid = ECCurve.NamedCurves.nistP256.Oid.Value!;

    /// <summary>
    /// Built-in revocation set, matched case-insensitively against the raw key id only;
    /// fingerprints are looked up only in the caller's extra set.
    /// </summary>
    private static readonly HashSet<string> RevokedKeyIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Serializer options shared by payload signing and verification.</summary>
    internal static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Lenient DTO so malformed payloads surface as <see cref="LicenseValidationStatus.Corrupted"/> (not spurious InvalidFormat from a missing JSON property).
    /// </summary>
    private sealed class RawPayloadDto
    {
        /// <summary>
        /// JsonInclude with nullable types means an absent or null "v" becomes null instead of
        /// failing deserialization, and the required-field check then reports Corrupted.
        /// </summary>
        [JsonInclude]
        [JsonPropertyName("v")]
        public int? SchemaVersion { get; set; }

        [JsonInclude]
        [JsonPropertyName("product")]
        public string? Product { get; set; }

        [JsonInclude]
        [JsonPropertyName("keyId")]
        public string? KeyId { get; set; }

        [JsonInclude]
        [JsonPropertyName("tier")]
        public string? Tier { get; set; }

        [JsonInclude]
        [JsonPropertyName("holder")]
        public string? Holder { get; set; }

        [JsonInclude]
        [JsonPropertyName("issuedUtc")]
        public DateTimeOffset? IssuedUtc { get; set; }

        [JsonInclude]
        [JsonPropertyName("updatesUntilUtc")]
        public DateTimeOffset? UpdatesUntilUtc { get; set; }

        /// <summary>
        /// Stays null when absent, which is allowed; a present list with a blank entry is rejected
        /// after parsing.
        /// </summary>
        [JsonInclude]
        [JsonPropertyName("features")]
        public List<string>? Features { get; set; }

        /// <summary>
        /// Optional and passed through to the payload without any range check here.
        /// </summary>
        [JsonInclude]
        [JsonPropertyName("seats")]
        public int? Seats { get; set; }
    }

    /// <summary>
    /// Build timestamp of this binary; the license update window is compared against it.
    /// </summary>
    public static DateTimeOffset AppBuildUtc => BuildMetadata.AppBuildUtc;

    /// <summary>
    /// Parses <paramref name="rawKey"/>, verifies signature over raw payload bytes before any JSON deserialization.
    /// </summary>
    public static LicenseVerificationResult Verify(
        string? rawKey,
        ReadOnlySpan<byte> publicKeySpki,
        DateTimeOffset? appBuildUtc = null,
        IReadOnlySet<string>? extraRevokedKeyIds = null)
    {
        // Null, empty or whitespace-only input counts as no key at all (status None), not as a
        // format error.
        if (string.IsNullOrWhiteSpace(rawKey))
            return new LicenseVerificationResult(LicenseValidationStatus.None, null, null);

        // Compaction drops all whitespace and BOMs, so a key pasted across several lines still
        // parses; oversized or BOM-only input fails here as InvalidFormat.
        if (!TryCompact(rawKey, out var compact))
            return new LicenseVerificationResult(LicenseValidationStatus.InvalidFormat, null, "Expected LF1-<payload>.<signature> format.");

        string rest;
        // Prefix match is ordinal and case-sensitive, so "lf1-" is rejected; both accepted
        // prefixes lead to the same handling of the remainder.
        if (compact.StartsWith(KeyPrefix, StringComparison.Ordinal))
            rest = compact[KeyPrefix.Length..];
        else if (compact.StartsWith(LegacyKeyPrefix, StringComparison.Ordinal))
            rest = compact[LegacyKeyPrefix.Length..];
        else
            return new LicenseVerificationResult(LicenseValidationStatus.InvalidFormat, null, "Expected LF1-<payload>.<signature> format.");

        var dot = rest.IndexOf('.', StringComparison.Ordinal);
        // Requires exactly one dot with text on both sides: "abc.de" has dot 3 and length 6 and
        // passes, while ".de" (dot 0), "abc." (dot 3 = length - 1) and "a.b.c" (second dot) fail.
        if (dot <= 0 || dot >= rest.Length - 1 || rest.IndexOf('.', dot + 1) >= 0)
            return new LicenseVerificationResult(LicenseValidationStatus.InvalidFormat, null, "Malformed key structure.");

        // The decoded payload bytes are kept unchanged because the signature covers exactly these
        // bytes, not a re-serialization of them.
        if (!TryBase64UrlDecode(rest[..dot], out var payloadBytes) || !TryBase64UrlDecode(rest[(dot + 1)..], out var sigBytes))
            return new LicenseVerificationResult(LicenseValidationStatus.InvalidFormat, null, "Invalid Base64Url encoding.");

        // IEEE P1363 ES256 signatures are R and S of 32 bytes each; 86 Base64Url chars decode to
        // exactly 64 bytes, while a DER-encoded signature has another length and stops here.
        if (sigBytes.Length != ExpectedP256SignatureBytes)
            return new LicenseVerificationResult(LicenseValidationStatus.InvalidSignature, null, "Invalid ES256 signature length.");

        // Signature is checked before any JSON parsing, so altered or unsigned payload bytes never
        // reach the deserializer.
        if (!VerifySignature(payloadBytes, sigBytes, publicKeySpki))
            return new LicenseVerificationResult(LicenseValidationStatus.InvalidSignature, null, "Cryptographic signature verification failed.");

        LicensePayload payload;
        RawPayloadDto? raw;
        try
        {
            // JsonPropertyName attributes on the DTO fix the expected names;
            // PropertyNameCaseInsensitive still lets "KeyId" match "keyId".
            raw = JsonSerializer.Deserialize<RawPayloadDto>(payloadBytes, PayloadJsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // A correctly signed payload that is not parsable JSON is reported as Corrupted, not
            // InvalidSignature; other exception types propagate.
            return new LicenseVerificationResult(LicenseValidationStatus.Corrupted, null, "Signed payload is not valid JSON.");
        }

        // Schema version must be exactly 1, the three strings non-blank, and both timestamps
        // present and not default(DateTimeOffset); an update window ending before the issue time
        // is refused, while equal timestamps pass.
        if (raw is null
            || raw.SchemaVersion is not 1
            || string.IsNullOrWhiteSpace(raw.KeyId)
            || string.IsNullOrWhiteSpace(raw.Product)
            || string.IsNullOrWhiteSpace(raw.Tier)
            || raw.IssuedUtc is null || raw.IssuedUtc.Value == default
            || raw.UpdatesUntilUtc is null || raw.UpdatesUntilUtc.Value == default
            || raw.UpdatesUntilUtc < raw.IssuedUtc)
        {
            return new LicenseVerificationResult(LicenseValidationStatus.Corrupted, null, "Missing or invalid required license fields.");
        }

        // A null list passes; a list containing null, "" or " " does not.
        if (raw.Features is { } fl && fl.Any(string.IsNullOrWhiteSpace))
            return new LicenseVerificationResult(LicenseValidationStatus.Corrupted, null, "Malformed features array.");

        // Every required field is known non-null from here; a missing holder becomes an empty
        // string so later code can rely on a non-null Holder.
        payload = new LicensePayload
        {
            V = raw.SchemaVersion.Value,
            Product = raw.Product,
            KeyId = raw.KeyId,
            Tier = raw.Tier,
            Holder = raw.Holder ?? string.Empty,
            IssuedUtc = raw.IssuedUtc.Value,
            UpdatesUntilUtc = raw.UpdatesUntilUtc.Value,
            Features = raw.Features,
            Seats = raw.Seats
        };

        // Four strings are derived from the key id, the single variants also from the
        // update-window end, so an extra-set entry can target every key with this id or only one
        // window.
        var fpAll = LicenseRevocation.FingerprintAll(payload.KeyId);
        var fpSingle = LicenseRevocation.FingerprintSingle(payload.KeyId, payload.UpdatesUntilUtc);
        // QuaneVo-specific fingerprints (also accept legacy StudioMaster revocations)
        var fpAllQuaneVo = LicenseRevocation.FingerprintAllQuaneVo(payload.KeyId);
        var fpSingleQuaneVo = LicenseRevocation.FingerprintSingleQuaneVo(payload.KeyId, payload.UpdatesUntilUtc);

        // The built-in set is searched by key id alone; the optional extra set by key id and all
        // four fingerprints. Any hit ends verification.
        if (RevokedKeyIds.Contains(payload.KeyId)
            || (extraRevokedKeyIds is not null && (extraRevokedKeyIds.Contains(payload.KeyId)
                || extraRevokedKeyIds.Contains(fpAll)
                || extraRevokedKeyIds.Contains(fpSingle)
                || extraRevokedKeyIds.Contains(fpAllQuaneVo)
                || extraRevokedKeyIds.Contains(fpSingleQuaneVo))))
        {
            // Revoked carries the parsed payload so callers can show which licence it was;
            // product, tier and update window are not checked for it.
            return new LicenseVerificationResult(LicenseValidationStatus.Revoked, payload, "License key has been revoked.");
        }

        // Compared case-insensitively against both accepted names, so "QuaneVo" passes.
        if (!IsSupportedProduct(payload.Product))
            return new LicenseVerificationResult(LicenseValidationStatus.UnsupportedProduct, payload, $"Key is for product '{payload.Product}'.");

        // Case-insensitive tier check (standard, pro, studio).
        if (!string.Equals(payload.Tier, "standard", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(payload.Tier, "pro", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(payload.Tier, "studio", StringComparison.OrdinalIgnoreCase))
        {
            // An unknown tier reuses the UnsupportedProduct status, told apart only by its
            // message.
            return new LicenseVerificationResult(LicenseValidationStatus.UnsupportedProduct, payload, $"Unknown tier '{payload.Tier}'.");
        }

        // Tests can pass a build time; otherwise the timestamp from BuildMetadata is used.
        var binary = appBuildUtc ?? AppBuildUtc;
        // Strict comparison: a build stamped exactly at UpdatesUntilUtc is still Valid, one tick
        // later gives UpdatesExpiredPerpetual.
        if (binary > payload.UpdatesUntilUtc)
        {
            // The key is genuine here; the status says only that it does not cover this build, and
            // the payload is returned with it.
            return new LicenseVerificationResult(
                LicenseValidationStatus.UpdatesExpiredPerpetual,
                payload,
                $"License covers builds up to {payload.UpdatesUntilUtc:yyyy-MM-dd}. Download an eligible Perpetual Fallback build at https://downloads.example/quanevo/versions/ or renew updates.");
        }

        return new LicenseVerificationResult(LicenseValidationStatus.Valid, payload, null);
    }

    /// <summary>
    /// UTF-8 JSON bytes of the canonical payload (what gets base64url-encoded and signed).
    /// </summary>
    public static byte[] SerializePayload(LicensePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Verify never re-serializes, so a change to these options or to LicensePayload's shape
        // alters only newly signed bytes, not how existing keys verify.
        return JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJsonOptions);
    }

    /// <summary>
    /// Builds a full LF1-* line with issuer private key (offline signing tool).
    /// </summary>
    public static string Sign(LicensePayload payload, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(privateKey);

        var json = SerializePayload(payload);
        // The fixed-field format yields the 64-byte R||S that Verify demands; the default DER form
        // would fail its length check.
        var sig = privateKey.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // New keys always get KeyPrefix; the legacy prefix is only ever read.
        return KeyPrefix + Base64UrlEncode(json) + "." + Base64UrlEncode(sig);
    }

    /// <summary>
    /// Generates an ephemeral P-256 key pair for unit tests only (never ship the private key).
    /// </summary>
    public static (byte[] PublicSpki, ECDsa PrivateKey) CreateTestKeyPair()
    {
        // The returned ECDsa is not disposed here; the caller owns it and its private key.
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportSubjectPublicKeyInfo(), ecdsa);
    }

    /// <summary>
    /// Uppercases nothing; strips whitespace, BOM. Rejects oversized paste buffer.
    /// </summary>
    public static bool TryCompact(string? raw, out string compact)
    {
        compact = string.Empty;
        // Raw length is checked before compaction, so a paste over 16384 chars fails even if it is
        // mostly whitespace.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > MaxRawInputChars)
            return false;

        // Capacity is capped at MaxKeyChars so a large paste does not preallocate a large buffer.
        var sb = new StringBuilder(Math.Min(raw.Length, MaxKeyChars));
        foreach (var ch in raw)
        {
            // U+FEFF is not whitespace to char.IsWhiteSpace, so it needs its own skip.
            if (ch == '\uFEFF')
                continue;
            if (char.IsWhiteSpace(ch))
                continue;
            // Only kept chars count: 4096 of them pass, and a 4097th fails the whole call rather
            // than truncating the key.
            if (sb.Length >= MaxKeyChars)
                return false;
            sb.Append(ch);
        }

        // Reached by input made only of BOMs, which passes the whitespace test above but leaves
        // nothing.
        if (sb.Length == 0)
            return false;

        compact = sb.ToString();
        return true;
    }

    /// <summary>
    /// Returns true if SPKI bytes import as an ECDsa P-256 named curve key (OID nistP256), without relying on
    /// cross-platform AlgorithmId equality of RSA vs EC.
    /// </summary>
    public static bool IsValidP256Spki(ReadOnlySpan<byte> spki)
    {
        if (spki.IsEmpty)
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            // bytesRead must equal the input length, so trailing bytes after the SPKI structure
            // make the key invalid.
            ecdsa.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            if (bytesRead != spki.Length || ecdsa.KeySize != 256)
                return false;

            var p = ecdsa.ExportParameters(false);
            var curve = p.Curve;
            // Requires a named curve whose OID equals P-256; explicit curve parameters are refused
            // even if they describe the same curve.
            return curve.IsNamed && string.Equals(curve.Oid?.Value, NistP256Oid, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            // Import or platform failures give false instead of an exception.
            return false;
        }
    }

    /// <summary>
    /// Returns false for any key that is not a P-256 SPKI without trailing data, for a failing
    /// signature, and when import throws; Verify maps false to InvalidSignature.
    /// </summary>
    internal static bool VerifySignature(byte[] payloadBytes, byte[] sigBytes, ReadOnlySpan<byte> spki)
    {
        if (spki.IsEmpty)
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            if (bytesRead != spki.Length || ecdsa.KeySize != 256)
                return false;

            var curve = ecdsa.ExportParameters(false).Curve;
            if (!curve.IsNamed || !string.Equals(curve.Oid?.Value, NistP256Oid, StringComparison.Ordinal))
                return false;

            // Hashes payloadBytes with SHA-256 and expects the 64-byte R||S form that Sign
            // produces.
            return ecdsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Standard Base64 made URL-safe: padding trimmed, '+' and '/' swapped; bytes FB FF give "+/8="
    /// and then "-_8".
    /// </summary>
    public static string Base64UrlEncode(ReadOnlySpan<byte> data) => Convert.ToBase64String(data)
        .TrimEnd('=')
        .Replace('+', '-')
        .Replace('/', '_');

    /// <summary>
    /// Inverse of Base64UrlEncode, accepting only unpadded URL-safe text; bytes is empty whenever
    /// the result is false.
    /// </summary>
    public static bool TryBase64UrlDecode(string s, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrEmpty(s))
            return false;
        // A part longer than MaxKeyChars is refused before any decoding work.
        if (s.Length > MaxKeyChars)
            return false;

        foreach (var ch in s)
        {
            // Rejects '=', '+', '/' and any other char, so only the form written by
            // Base64UrlEncode is accepted.
            if (ch is not (>= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
                return false;
        }

        // Also rejects impossible lengths, such as 5 chars where one char is left over, and
        // reports the exact decoded size: 86 chars give 64 bytes.
        if (!Base64Url.IsValid(s.AsSpan(), out var decodedLength))
            return false;

        var buffer = new byte[decodedLength];
        if (!Base64Url.TryDecodeFromChars(s.AsSpan(), buffer, out var written) || written != decodedLength)
        {
            // Resets to empty so callers never see a partially filled buffer.
            bytes = Array.Empty<byte>();
            return false;
        }

        bytes = buffer;
        return true;
    }
}
