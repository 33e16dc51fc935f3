/*
 * Defines the JSON shape of a revocation list: schema version written as "v", a revision number,
 * the product it targets and the revoked strings. The entries can be raw key ids or fingerprint
 * strings.
 */
using System.Text.Json.Serialization;

namespace QuaneVo.Core.Licensing;

/// <summary>Signed revocation list POCO (JSON-safe for tooling).</summary>
public sealed class RevocationListPayload
{
    /// <summary>Schema version (start at 1).</summary>
    [JsonPropertyName("v")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>Revocation list revision.</summary>
    public long Version { get; set; }

    /// <summary>Product the list applies to; defaults to <c>quanevo</c>.</summary>
    public string Product { get; set; } = LicenseCrypto.ExpectedProduct;

    /// <summary>Revoked license identifiers and/or fingerprint strings.</summary>
    public List<string> Ids { get; set; } = new();

    /// <summary>
    /// Has no default, so it stays default(DateTimeOffset) unless the producer sets it.
    /// </summary>
    public DateTimeOffset IssuedUtc { get; set; }
}
