/*
 * The signed content of a licence key: schema version, product, key id, tier, holder, issue date,
 * end of the updates window, optional features and seat count.
 */
using System.Text.Json.Serialization;

namespace QuaneVo.Core.Licensing;

public sealed class LicensePayload
{
    public int V { get; set; }
    public string Product { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public string Holder { get; set; } = string.Empty;
    public DateTimeOffset IssuedUtc { get; set; }
    public DateTimeOffset UpdatesUntilUtc { get; set; }
    public List<string>? Features { get; set; }
    public int? Seats { get; set; }

    /// <summary>Seat count with a floor of one; not part of the signed JSON.</summary>
    [JsonIgnore]
    public int EffectiveSeats => Math.Max(1, Seats ?? 1);
}
