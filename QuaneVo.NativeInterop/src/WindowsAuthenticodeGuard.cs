/*
 * Decides, once per guard instance, whether the process runs with degraded integrity by checking
 * Authenticode signatures on the native DSP library and then on the process executable, entry
 * assembly, core assembly and this assembly. CheckIntegrityDegradedReason caches the first result,
 * and EvaluateProcessAndNativeDll returns the first failing reason code. VerifyFile asks
 * WinVerifyTrust for an offline verification that leaves its state open. When an organization is
 * required, MatchesVerifiedSignerOrg reads the signer certificate from that state, and VerifyFile
 * then closes it.
 */
using System;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using QuaneVo.Core.Licensing;

namespace QuaneVo.NativeInterop;

public sealed class WindowsAuthenticodeGuard : IProcessIntegrityGuard
{
    /// <summary>
    /// Compared with the signer certificate's Subject O value after trimming, ignoring case.
    /// </summary>
    public const string ExpectedPublisherO = "LanlaTia France";
    private const string OrganizationOid = "2.5.4.10";

    private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private static readonly nint InvalidHandleValue = new(-1);

    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdRevocationCheckNone = 0x00000010;
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;
    private const uint WtdDisableMd2Md4 = 0x00002000;
    /// <summary>
    /// No revocation check, URL retrieval from cache only and MD2/MD4 hashes rejected, so
    /// verification never goes to the network.
    /// </summary>
    private const uint WtdProvFlagsOffline = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval | WtdDisableMd2Md4;

    private readonly bool _enforced;
    /// <summary>
    /// Set to 1 only after _cachedReason is written, so a reader that sees 1 also sees the reason;
    /// two threads racing here just run the same checks twice.
    /// </summary>
    private int _checked;
    private string? _cachedReason;

    /// <summary>
    /// A null argument means enforced, so only an explicit false turns the guard off.
    /// </summary>
    public WindowsAuthenticodeGuard(bool? enforced = null) => _enforced = enforced ?? true;

    public string? CheckIntegrityDegradedReason()
    {
        // A disabled guard or a non-Windows platform reports no degradation, and nothing is
        // cached.
        if (!_enforced || !OperatingSystem.IsWindows()) return null;
        if (Volatile.Read(ref _checked) == 1) return Volatile.Read(ref _cachedReason);
        // A null (passing) result is cached too, so a successful check never reruns.
        var reason = EvaluateProcessAndNativeDll(ExpectedPublisherO);
        Volatile.Write(ref _cachedReason, reason);
        Volatile.Write(ref _checked, 1);
        return reason;
    }

    /// <summary>
    /// The native library is checked first, so a missing library gives dll_missing before any
    /// process file is examined; null means every file passed.
    /// </summary>
    internal static string? EvaluateProcessAndNativeDll(string requiredOrganization)
    {
        var dllPath = Path.Combine(AppContext.BaseDirectory, "quanevo_dsp.dll");
        if (!File.Exists(dllPath)) return "dll_missing";
        if (!VerifyFile(dllPath, requiredOrganization)) return "dll_untrusted";
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath)) return "process_unsigned";

        // The case-insensitive set verifies a path that appears twice only once, and blank
        // assembly locations are skipped rather than failed.
        var filesToVerify = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { processPath };
        var entryAssemblyLocation = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        if (!string.IsNullOrWhiteSpace(entryAssemblyLocation)) filesToVerify.Add(entryAssemblyLocation);
        var coreAssemblyLocation = typeof(QuaneVo.Core.Licensing.LicenseCrypto).Assembly.Location;
        if (!string.IsNullOrWhiteSpace(coreAssemblyLocation)) filesToVerify.Add(coreAssemblyLocation);
        var nativeAssemblyLocation = typeof(WindowsAuthenticodeGuard).Assembly.Location;
        if (!string.IsNullOrWhiteSpace(nativeAssemblyLocation)) filesToVerify.Add(nativeAssemblyLocation);
        foreach (var file in filesToVerify)
        {
            if (!VerifyFile(file, requiredOrganization)) return "process_unsigned";
        }
        return null;
    }

    /// <summary>
    /// True only when WinVerifyTrust returns 0 and, if an organization is given, the signer's O
    /// matches; any exception or a blank or missing path gives false.
    /// </summary>
    public static bool VerifyFile(string filePath, string? requiredOrganization = null)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
        nint pathPtr = nint.Zero, fileInfoPtr = nint.Zero;
        WinTrustData data = default;
        bool stateDataHandle = false;
        try
        {
            // The struct holds raw pointers, so the path and the struct live in COM task memory;
            // the finally block frees both.
            pathPtr = Marshal.StringToCoTaskMemUni(filePath);
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = pathPtr
            };
            fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            data.StructSize = (uint)Marshal.SizeOf<WinTrustData>();
            data.UIChoice = WtdUiNone;
            data.RevocationChecks = WtdRevokeNone;
            data.UnionChoice = WtdChoiceFile;
            data.FileInfoPtr = fileInfoPtr;
            // Verify leaves the state data open so the signer chain can be read afterwards; it
            // must be released by a close call.
            data.StateAction = WtdStateActionVerify;
            data.ProvFlags = WtdProvFlagsOffline;
            var action = ActionGenericVerifyV2;
            uint result = WinVerifyTrust(InvalidHandleValue, ref action, ref data);
            // Recorded before the result check so the state is closed even when verification
            // fails.
            stateDataHandle = data.StateData != nint.Zero;
            if (result != 0) return false;
            if (string.IsNullOrWhiteSpace(requiredOrganization)) return true;
            return MatchesVerifiedSignerOrg(data.StateData, requiredOrganization);
        }
        catch { return false; }
        finally
        {
            // Closing reuses the same data with StateAction switched to close; its exceptions are
            // swallowed so the memory below is still freed.
            if (stateDataHandle)
            {
                try
                {
                    var close = ActionGenericVerifyV2;
                    data.StateAction = WtdStateActionClose;
                    WinVerifyTrust(InvalidHandleValue, ref close, ref data);
                }
                catch { }
            }
            // Freed only after the close call, because data.FileInfoPtr still points at this block
            // during it.
            if (fileInfoPtr != nint.Zero) Marshal.FreeCoTaskMem(fileInfoPtr);
            if (pathPtr != nint.Zero) Marshal.FreeCoTaskMem(pathPtr);
        }
    }

    /// <summary>
    /// Takes signer 0 and its certificate 0 from the open state; true only if a single-valued O RDN
    /// equals the required organization.
    /// </summary>
    private static bool MatchesVerifiedSignerOrg(nint stateData, string requiredOrganization)
    {
        if (stateData == nint.Zero) return false;
        nint prov = WTHelperProvDataFromStateData(stateData);
        if (prov == nint.Zero) return false;
        // signer 0 = le signataire, cert 0 = son certificat (le signer). WinVerifyTrust
        // a déjà validé la chaîne jusqu'à une racine de confiance ; on vérifie ici que
        // son Subject Organization (O) correspond au publisher attendu par le binaire.
        nint prov_signer = WTHelperGetProvSignerFromChain(prov, 0, false, 0);
        if (prov_signer == nint.Zero) return false;
        nint prov_cert = WTHelperGetProvCertFromChain(prov_signer, 0);
        if (prov_cert == nint.Zero) return false;
        var provCert = Marshal.PtrToStructure<CryptProviderCert>(prov_cert);
        if (provCert.CertContext == nint.Zero) return false;
        // Disposed when this method returns, before VerifyFile closes the state that owns the
        // context.
        using var cert = new X509Certificate2(provCert.CertContext);
        foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            // An O inside a multi-valued RDN is never matched; for example, a subject with O="
            // Example " matches "example" only when that O stands alone.
            if (rdn.HasMultipleElements) continue;
            if (!string.Equals(rdn.GetSingleElementType().Value, OrganizationOid, StringComparison.Ordinal)) continue;
            if (string.Equals(rdn.GetSingleElementValue()?.Trim(), requiredOrganization.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Field order and widths must follow the native WINTRUST_DATA, because StructSize and the call
    /// rely on this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData, SipClientData;
        public uint UIChoice, RevocationChecks, UnionChoice;
        public nint FileInfoPtr;
        public uint StateAction;
        public nint StateData, UrlReference;
        public uint ProvFlags, UIContext;
        public nint SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public nint FilePath, FileHandle, KnownSubject;
    }

    /// <summary>
    /// Only the leading StructSize and certificate context pointer are read, so just these two
    /// fields are declared.
    /// </summary>
    private struct CryptProviderCert
    {
        public uint StructSize;
        public nint CertContext;
    }

    [DllImport("wintrust.dll", SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint WTHelperProvDataFromStateData(nint hStateData);

    [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint WTHelperGetProvSignerFromChain(nint pProvData, uint idxSigner, [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

    [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint WTHelperGetProvCertFromChain(nint pSgnr, uint idxCert);
}
