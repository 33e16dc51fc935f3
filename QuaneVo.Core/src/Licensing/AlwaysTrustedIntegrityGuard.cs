/*
 * The default integrity guard where no platform check applies: it never reports a degraded
 * reason.
 */
namespace QuaneVo.Core.Licensing;

public sealed class AlwaysTrustedIntegrityGuard : IProcessIntegrityGuard
{
    /// <summary>Always null: no degraded reason.</summary>
    public string? CheckIntegrityDegradedReason() => null;
}
