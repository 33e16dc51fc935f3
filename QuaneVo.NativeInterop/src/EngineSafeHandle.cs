/*
 * Ties the native engine pointer to a SafeHandle, so lf_engine_destroy runs once on dispose, or
 * from the finaliser if dispose never happens.
 */
using System.Runtime.InteropServices;

namespace QuaneVo.NativeInterop;

/// <summary>
/// Wrapper safe-handle autour du pointeur opaque vers le moteur natif.
/// 
/// Garanties :
///   - libération automatique du moteur via lf_engine_destroy au dispose
///   - finalizer de filet de sécurité (SafeHandle).
/// </summary>
internal sealed class EngineSafeHandle : SafeHandle
{
    /// <summary>Construit un handle vide (invalide).</summary>
    public EngineSafeHandle() : base(System.IntPtr.Zero, ownsHandle: true)
    {
    }

    /// <summary>Construit un handle à partir d'un pointeur natif non nul.</summary>
    public EngineSafeHandle(System.IntPtr existingHandle) : base(System.IntPtr.Zero, ownsHandle: true)
    {
        // The base gets Zero and the real pointer is then set, so a zero pointer gives an invalid
        // handle whose release never runs.
        SetHandle(existingHandle);
    }

    /// <summary>
    /// Zero is the only invalid value.
    /// </summary>
    public override bool IsInvalid => handle == System.IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        // The runtime calls this at most once and only for a valid handle; returning true reports
        // success.
        NativeMethods.lf_engine_destroy(handle);
        return true;
    }
}
