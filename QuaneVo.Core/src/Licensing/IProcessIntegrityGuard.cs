/*
 * Names the reasons for degraded integrity as fixed strings: a missing DLL, an untrusted DLL and
 * an unsigned process. The guard returns a reason as a nullable string.
 */
namespace QuaneVo.Core.Licensing;

public static class IntegrityDegradedReasons
{
    public const string DllMissing = "dll_missing";
    public const string DllUntrusted = "dll_untrusted";
    public const string ProcessUnsigned = "process_unsigned";
}

public interface IProcessIntegrityGuard
{
    string? CheckIntegrityDegradedReason();
}
