/*
 * Checks a licence key and a signed revocation list through the native library and maps the JSON
 * replies into a LicenseVerificationResult and a RevocationVerificationResult. Unlike the engine
 * wrapper, it returns failures as an unsuccessful result with a message instead of throwing. This
 * covers a missing or unloadable native library.
 * Every native reply string that is received is freed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Models;

namespace QuaneVo.NativeInterop;

/// <summary>
/// Vérificateur Ed25519 via <c>quanevo_dsp.dll</c> — retourne un résumé sûr sans secrets.
/// </summary>
public sealed class NativeLicenseVerifier : INativeLicenseVerifier
{
    private readonly IProcessIntegrityGuard _integrityGuard;

    private sealed class NativeLicenseResultDto
    {
        public LicenseValidationStatus Status { get; set; }
        public NativeLicensePayloadDto? Payload { get; set; }
        public string? ErrorDetail { get; set; }
    }

    private sealed class NativeLicensePayloadDto
    {
        [JsonPropertyName("v")]
        public int V { get; set; }

        [JsonPropertyName("product")]
        public string Product { get; set; } = string.Empty;

        [JsonPropertyName("keyId")]
        public string KeyId { get; set; } = string.Empty;

        [JsonPropertyName("tier")]
        public string Tier { get; set; } = string.Empty;

        [JsonPropertyName("seats")]
        public int? Seats { get; set; }

        [JsonPropertyName("holder")]
        public string Holder { get; set; } = string.Empty;

        [JsonPropertyName("issuedUtc")]
        public string IssuedUtc { get; set; } = string.Empty;

        [JsonPropertyName("updatesUntilUtc")]
        public string UpdatesUntilUtc { get; set; } = string.Empty;

        [JsonPropertyName("features")]
        public List<string>? Features { get; set; }
    }

    public NativeLicenseVerifier(IProcessIntegrityGuard? integrityGuard = null)
    {
        _integrityGuard = integrityGuard ?? new WindowsAuthenticodeGuard();
    }

    /// <summary>
    /// Checks a licence key in the native library. A degraded process integrity gives IntegrityError
    /// without calling it; a null key is sent as a null pointer with length 0; appBuildUtc defaults
    /// to BuildMetadata.AppBuildUtc and is sent as Unix seconds; extra revoked ids go as one
    /// comma-separated list. Failures come back as a refused result, never as an exception.
    /// </summary>
    public unsafe LicenseVerificationResult Verify(string rawKey, byte[]? publicKeySpkiDer = null, DateTimeOffset? appBuildUtc = null, IReadOnlyCollection<string>? extraRevokedKeyIds = null)
    {
        if (string.IsNullOrWhiteSpace(rawKey))
        {
            return new LicenseVerificationResult(LicenseValidationStatus.InvalidFormat, null, "Empty licence key.");
        }

        var degraded = _integrityGuard.CheckIntegrityDegradedReason();
        if (degraded is not null)
        {
            return new LicenseVerificationResult(LicenseValidationStatus.IntegrityError, null, degraded);
        }

        var buildUnixSecs = (appBuildUtc ?? BuildMetadata.AppBuildUtc).ToUnixTimeSeconds();
        var revokedCsv = extraRevokedKeyIds is { Count: > 0 } ? string.Join(',', extraRevokedKeyIds) : null;
        var ptr = IntPtr.Zero;

        try
        {
            fixed (byte* spki = publicKeySpkiDer)
            {
                ptr = NativeMethods.lf_verify_license_v1(
                    rawKey,
                    spki,
                    (uint)(publicKeySpkiDer?.Length ?? 0),
                    buildUnixSecs,
                    revokedCsv);
            }

            if (ptr == IntPtr.Zero)
            {
                return new LicenseVerificationResult(LicenseValidationStatus.Corrupted, null, "Native licence verifier returned null.");
            }

            var json = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
            var envelope = JsonSerializer.Deserialize<FfiEnvelope<NativeLicenseResultDto>>(json, QuaneVoJson.Options);
            if (envelope is null || !envelope.Ok || envelope.Data is null)
            {
                return new LicenseVerificationResult(
                    LicenseValidationStatus.Corrupted,
                    null,
                    envelope?.Error ?? "Invalid licence verification response.");
            }

            var data = envelope.Data;
            return new LicenseVerificationResult(data.Status, data.Payload is null ? null : ToPayload(data.Payload), data.ErrorDetail);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or JsonException)
        {
            return new LicenseVerificationResult(LicenseValidationStatus.IntegrityError, null, $"Native licence verifier unavailable: {ex.Message}");
        }
        finally
        {
            if (ptr != IntPtr.Zero)
            {
                NativeMethods.lf_free_string(ptr);
            }
        }
    }

    /// <summary>
    /// Maps the native payload; its dates are read as in VerifyRevocationList (UTC when no offset,
    /// default when unparsable).
    /// </summary>
    private static LicensePayload ToPayload(NativeLicensePayloadDto p) => new()
    {
        V = p.V,
        Product = p.Product,
        KeyId = p.KeyId,
        Tier = p.Tier,
        Holder = p.Holder,
        IssuedUtc = ParseUtc(p.IssuedUtc),
        UpdatesUntilUtc = ParseUtc(p.UpdatesUntilUtc),
        Features = p.Features,
        Seats = p.Seats,
    };

    private static DateTimeOffset ParseUtc(string text) =>
        DateTimeOffset.TryParse(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var value)
            ? value
            : default;

    /// <summary>
    /// A null key is sent as a null pointer with length 0. nowUtc defaults to the current UTC time
    /// and is sent as Unix seconds, which lets callers fix the clock. minAcceptedVersionMs is
    /// passed on unchanged.
    /// </summary>
    public RevocationVerificationResult VerifyRevocationList(string rawList, byte[]? publicKeySpkiDer = null, DateTimeOffset? nowUtc = null, long minAcceptedVersionMs = 0)
    {
        // Blank input returns a failure without calling the native side.
        if (string.IsNullOrWhiteSpace(rawList))
        {
            return new RevocationVerificationResult(false, null, "Empty revocation list.");
        }

        // The length is 0 when no key is given, so the native side gets a null array with zero
        // length.
        var spkiLen = (uint)(publicKeySpkiDer?.Length ?? 0);
        var nowUnixSecs = (nowUtc ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        var ptr = IntPtr.Zero;

        try
        {
            ptr = NativeMethods.lf_verify_revocation_list_v1(
                rawList,
                publicKeySpkiDer,
                spkiLen,
                nowUnixSecs,
                minAcceptedVersionMs);

            // A null reply leaves nothing to free and becomes a failure result.
            if (ptr == IntPtr.Zero)
            {
                return new RevocationVerificationResult(false, null, "Native revocation verifier returned null.");
            }

            var json = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
            var envelope = JsonSerializer.Deserialize<FfiEnvelope<NativeRevocationDto>>(
                json,
                QuaneVoJson.Options);

            // A null document, ok set to false or missing data all give a failure, using the
            // native error text when there is one.
            if (envelope is null || !envelope.Ok || envelope.Data is null)
            {
                return new RevocationVerificationResult(
                    false,
                    null,
                    envelope?.Error ?? "Invalid revocation verification response.");
            }

            var data = envelope.Data;
            // An unparsable issuedUtc becomes default(DateTimeOffset) and the list still counts as
            // verified. A timestamp without an offset is read as UTC.
            var payload = new RevocationListPayload
            {
                SchemaVersion = data.V,
                Product = data.Product,
                Version = data.Version,
                IssuedUtc = DateTimeOffset.TryParse(
                    data.IssuedUtc,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var issued)
                    ? issued
                    : default,
                Ids = data.Ids ?? new List<string>(),
            };

            return new RevocationVerificationResult(true, payload, null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or JsonException)
        {
            // Only load failures (missing library, missing export, wrong image format) and
            // malformed JSON become failure results; other exceptions propagate.
            return new RevocationVerificationResult(false, null, $"Native revocation verifier unavailable: {ex.Message}");
        }
        finally
        {
            // ptr stays Zero if the native call threw, so only a string that was actually returned
            // is freed.
            if (ptr != IntPtr.Zero)
            {
                NativeMethods.lf_free_string(ptr);
            }
        }
    }

    /// <summary>
    /// Receives the data part of the reply; the attribute names are the JSON keys.
    /// </summary>
    private sealed class NativeRevocationDto
    {
        [JsonPropertyName("v")]
        public int V { get; set; }

        [JsonPropertyName("product")]
        public string Product { get; set; } = string.Empty;

        [JsonPropertyName("version")]
        public long Version { get; set; }

        [JsonPropertyName("issuedUtc")]
        public string IssuedUtc { get; set; } = string.Empty;

        [JsonPropertyName("ids")]
        public List<string>? Ids { get; set; }
    }

}
