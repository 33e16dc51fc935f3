/*
 * Builds a hardware snapshot from core count, SIMD support, memory and a GPU probe, then maps it
 * to a stem engine tier, a model pack id and per-three-minute time estimates. Model packs check
 * themselves against that profile through CanRunOn. StemModelManager finds each pack's file under
 * one models directory and hashes it with SHA-256 to report a status. It installs a local file by
 * copying it to a temporary name and then moving it into place.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Security;
using QuaneVo.Core.Projects;
using Microsoft.Win32;

namespace QuaneVo.Core.Ai;

/// <summary>
/// Turns the detected hardware into a machine profile: <c>StemEngineMode</c> availability,
/// time estimates per three-minute track, and which <c>StemModelPack</c> is appropriate.
/// </summary>
public static class HardwareCapabilityAdvisor
{
    /// <summary>
    /// Gathers the raw readings into a snapshot and passes it to Evaluate, so the rules stay
    /// testable with hand-made snapshots.
    /// </summary>
    public static MachineHardwareProfile DetectCurrentMachine()
    {
        // Clamped to at least one core, so a processor count of zero or less still yields a valid
        // snapshot.
        int logicalCores = Math.Max(1, Environment.ProcessorCount);
        bool avx2 = Avx2.IsSupported;
        bool armNeon =
                AdvSimd.IsSupported;

        // This is the GC's view of available memory, which can be lower than installed RAM when a
        // memory limit applies.
        long availableMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // The value is floored at 1 GB and rounded to one decimal. For example, 17,179,869,184
        // bytes becomes 16.0.
        double ramGb = Math.Round(Math.Max(1.0, availableMemoryBytes / (1024.0 * 1024.0 * 1024.0)), 1);
        // The GPU probe uses the rounded RAM figure, because on macOS Arm64 it derives the GPU
        // memory from it.
        var (gpuDesc, vramGb, gpuAcceleration) = ProbeGpuBestEffort(ramGb);
        return Evaluate(new MachineHardwareSnapshot(
                logicalCores,
                avx2,
                armNeon,
                ramGb,
                gpuDesc,
                vramGb,
                gpuAcceleration));
    }

    /// <summary>
    /// Pure function of the snapshot: it computes the capability flags, then the time estimates,
    /// then the tier and pack. The pack ids it returns match Ids in OfficialCatalog, and the
    /// analytic tier gets an empty id.
    /// </summary>
    public static MachineHardwareProfile Evaluate(MachineHardwareSnapshot hw)
    {
        ArgumentNullException.ThrowIfNull(hw);

        // Either x86 AVX2 or Arm AdvSimd counts as vector support for the CPU paths.
        bool vectorCapable =
                hw.HasAvx2 || hw.HasArmNeon;

        // The thresholds sit just under 8, 12 and 16 GB. A machine reporting 7.8 GB therefore
        // passes the 7.5 check.
        bool neuralFastCapable =
                hw.TotalRamGb >= 7.5 && (
                                       hw.LogicalCores >= 4 || hw.HasGpuAcceleration);

        // Studio HD capability has two routes: a GPU with at least 3.8 GB, or a CPU-only machine
        // with 12 or more cores, vector support and at least 15.5 GB of RAM.
        bool studioHdCapable =
                hw.TotalRamGb >= 11.5 && (
                        (hw.HasGpuAcceleration && hw.EstimatedGpuVramGb >= 3.8) ||
                        (hw.LogicalCores >= 12 && vectorCapable

                         && hw.TotalRamGb >= 15.5));

        // Estimates are in seconds per three-minute track. The GPU path takes precedence over the
        // CPU path, which takes precedence over the fixed scalar fallback.
        int fastSecsPer3Min;
        int hdSecsPer3Min;
        if (hw.HasGpuAcceleration && hw.EstimatedGpuVramGb >= 3.8)
        {
            fastSecsPer3Min = hw.EstimatedGpuVramGb >= 7.5 ? 2 : 4;
            hdSecsPer3Min = hw.EstimatedGpuVramGb >= 7.5 ? 5 : 9;
        }
        else if (vectorCapable)
        {
            // The scale is 16 divided by the core count (at least 2), clamped to 0.75–4.5. At 8
            // cores the scale is 2, giving fast 20 and HD 84. At 32 cores it clamps to 0.75,
            // giving fast 8 and HD 32 under banker's rounding. At 1 or 2 cores it clamps to 4.5,
            // giving 45 and 189.
            double scale = Math.Clamp(16.0 / Math.Max(2, hw.LogicalCores), 0.75, 4.5);
            fastSecsPer3Min = (int)Math.Round(10 * scale);
            hdSecsPer3Min = (int)Math.Round(42 * scale);
        }
        else
        {

            fastSecsPer3Min = 55;
            hdSecsPer3Min = 180;
        }

        StemEngineMode tier;
        string packId;
        // The tier needs the GPU route. A CPU-only machine that is Studio HD capable still lands
        // on NeuralFast, or on the analytic tier without vector support.
        if (studioHdCapable && hw.HasGpuAcceleration
                                           && hw.EstimatedGpuVramGb >= 3.8)
        {
            tier = StemEngineMode.NeuralStudioHd;
            packId = "melband_roformer_studio_hd";
        }
        else if (neuralFastCapable && vectorCapable)
        {
            tier = StemEngineMode.NeuralFast;
            // The pack is chosen by reported VRAM alone. For example, 2.0 GB or more picks the
            // htdemucs pack even with no acceleration flag.
            packId = hw.EstimatedGpuVramGb >= 2.0 ? "htdemucs_v4_4s_fp16" : "scnet_fast_4s_fp16";
        }
        else
        {
            // A machine with enough RAM and a GPU but no vector support also falls here, because
            // the fast tier needs vector support.
            tier = StemEngineMode.AnalyticRealtime;
            packId = string.Empty;
        }

        return new MachineHardwareProfile(
                hw,
                tier,
                packId,
                SupportsNeuralFast: neuralFastCapable,
                SupportsNeuralStudioHd: studioHdCapable,
                EstimatedFastSecsPer3Min: fastSecsPer3Min,
                EstimatedHdSecsPer3Min: hdSecsPer3Min);
    }

    /// <summary>
    /// Returns the description, VRAM in GB and an acceleration flag. Any failure yields an empty
    /// description, 0 and false.
    /// </summary>
    private static (string Description, double VramGb, bool HasAcceleration) ProbeGpuBestEffort(double totalRamGb)
    {
        // On non-Windows systems only macOS Arm64 is recognised. Every other system reports no
        // GPU.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                                 && RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            {
                // Unified memory is estimated as 65% of RAM, clamped to 2–24 GB. 16 GB gives 10.4,
                // and 64 GB gives 41.6, which clamps to 24.
                double unifiedGb = Math.Round(
                        Math.Clamp(
                        totalRamGb * 0.65, 2.0, 24.0), 1);
                return ("Apple Silicon GPU (Metal)", unifiedGb, true);
            }

            return (string.Empty, 0, false);
        }

        // Registry access can throw in many ways, and the outer catch turns any of them into "no
        // GPU" so detection never fails.
        try
        {
            const string classRoot =
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            using RegistryKey? root = Registry.LocalMachine.OpenSubKey(classRoot);
            if (root == null)
            {
                return (string.Empty, 0, false);
            }

            string bestDesc = string.Empty;
            double bestGb = 0;
            bool bestDiscrete = false;
            // Each subkey is a candidate adapter, and the loop keeps a single best candidate.
            foreach (string sub in root.GetSubKeyNames())
            {
                // Only four-character numeric subkey names such as "0000" are read, so other
                // entries under the class key are skipped.
                if (sub.Length != 4 || !int.TryParse(sub, out _))
                {
                    continue;
                }

                RegistryKey? child;
                try
                {
                    child = root.OpenSubKey(sub);
                }
                catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
                {
                    continue;
                }

                using (child)
                {
                    if (child == null)
                    {
                        continue;
                    }

                    string? desc = child.GetValue("DriverDesc")?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(desc))
                    {
                        continue;
                    }

                    // Descriptions containing these markers are skipped, so fallback and virtual
                    // adapters never count as a GPU.
                    if (desc.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
                                        || desc.Contains("Remote Desktop", StringComparison.OrdinalIgnoreCase)
                                        || desc.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Memory is read from the 64-bit value first, as an integer or as at least 8
                    // raw bytes. The 32-bit value is tried only when the 64-bit value is absent or
                    // is not a positive integer or byte array.
                    double gb = 0;
                    object? qwMemorySize = child.GetValue("HardwareInformation.qwMemorySize");
                    if (qwMemorySize is long qwMemoryBytes && qwMemoryBytes > 0)
                    {
                        gb = qwMemoryBytes / (1024.0 * 1024 * 1024);
                    }
                    else if (qwMemorySize is byte[] qwMemoryRaw && qwMemoryRaw.Length >= 8)
                    {
                        // An 8-byte array holding zero leaves gb at 0 and does not fall back to
                        // the 32-bit value.
                        ulong v = BitConverter.ToUInt64(qwMemoryRaw, 0);
                        if (v > 0)
                        {
                            gb = v / (1024.0 * 1024 * 1024);
                        }
                    }
                    else
                    {
                        object? memorySize = child.GetValue("HardwareInformation.MemorySize");
                        if (memorySize is int memoryBytes && memoryBytes != 0)
                        {
                            // The cast to uint reads values of 2 GiB or more correctly. For
                            // example, 3 GiB stored as int -1,073,741,824 becomes 3,221,225,472,
                            // which is 3.0.
                            gb = (uint)memoryBytes / (1024.0 * 1024 * 1024);
                        }
                        else if (memorySize is byte[] memoryRaw && memoryRaw.Length >= 4)
                        {
                            uint v = BitConverter.ToUInt32(memoryRaw, 0);
                            if (v > 0)
                            {
                                gb = v / (1024.0 * 1024 * 1024);
                            }
                        }
                    }

                    // These substrings mark a candidate as a discrete GPU. The match is a plain
                    // case-insensitive substring check.
                    bool looksDiscrete =
                        desc.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                                        || desc.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
                                        || desc.Contains("RTX", StringComparison.OrdinalIgnoreCase)
                                        || desc.Contains("Radeon RX", StringComparison.OrdinalIgnoreCase)
                                        || desc.Contains("Arc", StringComparison.OrdinalIgnoreCase);

                    // "&&" binds tighter than "||". A candidate wins if nothing is chosen yet, or
                    // if it is discrete and the best is not. Otherwise it must not be integrated
                    // against a discrete best, and it must exceed the best's rounded size by more
                    // than 0.5 GB. For example, a discrete 8 GB card replaces a discrete 4 GB one,
                    // but an integrated 8 GB adapter never replaces a discrete 4 GB one.
                    bool prefer = bestDesc.Length == 0
                                        || (looksDiscrete && !bestDiscrete)
                                        || (!bestDiscrete || looksDiscrete) && gb > bestGb + 0.5;
                    if (prefer)
                    {
                        bestDesc = desc;
                        bestGb = Math.Round(gb, 1);
                        bestDiscrete = looksDiscrete;
                    }
                }
            }

            // Acceleration needs a chosen adapter that is either discrete or reports at least 1.5
            // GB. An integrated adapter reporting 1 GB gets no acceleration.
            bool hasAcceleration = string.IsNullOrEmpty(bestDesc) == false && (bestDiscrete || bestGb >= 1.5);
            return (bestDesc, bestGb, hasAcceleration);
        }
        catch
        {
            return (string.Empty, 0, false);
        }
    }
}

/// <summary>
/// Describes one downloadable model file together with its minimum RAM and GPU memory.
/// </summary>
public sealed record StemModelPack(
        string Id,
        string DisplayName,
        string FileName,
        long ApproximateSizeMb,

        string ExpectedSha256Hex,
        string DownloadUrl,
        string LicenseNotice,
        StemEngineMode EngineTier = StemEngineMode.NeuralFast,
        double MinRamGb = 8,
        double MinGpuVramGb = 0)
{
    /// <summary>
    /// The RAM check allows 0.5 GB of slack. With a 12 GB minimum, 11.6 GB passes (12.1) and 11.4
    /// GB fails (11.9).
    /// </summary>
    public bool CanRunOn(MachineHardwareProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (profile.Hardware.TotalRamGb + 0.5 < MinRamGb)
        {
            return false;
        }

        // GPU requirements apply only when the minimum exceeds 0.5 GB. VRAM gets 0.3 GB of slack,
        // so 3.7 GB meets a 4.0 GB minimum.
        if (MinGpuVramGb > 0.5 && (!profile.Hardware.HasGpuAcceleration
                                                     || profile.Hardware.EstimatedGpuVramGb + 0.3 < MinGpuVramGb))
        {
            // When the GPU requirement is not met, the result falls back to the Studio HD flag.
            // That flag can be true through the CPU-only route of 12 cores and 15.5 GB.
            return profile.SupportsNeuralStudioHd;
        }

        return true;
    }
}

/// <summary>
/// Last verification snapshot for a catalog pack (used for UI / AI engine availability).
/// </summary>
public sealed record InstalledStemModelState(
        StemModelPack Pack,
        StemModelPackStatus Status,
        string FullPath,
        long FileSizeBytes,
        string? ActualSha256Hex);

/// <summary>
/// Lists, verifies, and installs ONNX stem models from local files.
/// </summary>
public sealed class StemModelManager
{
    private readonly string _modelsDirectory;

    /// <summary>
    /// A null or blank argument selects a "models" folder under the default app data directory. The
    /// folder is not created here.
    /// </summary>
    public StemModelManager(string? modelsDirectory = null)
    {
        _modelsDirectory = string.IsNullOrWhiteSpace(modelsDirectory)
                ? Path.Combine(UserPresetStore.GetDefaultAppDataDirectory(), "models")
                : modelsDirectory;
    }

    /// <summary>
    /// Official catalog. A pack without a declared hash is not checked against one.
    /// </summary>
    public static IReadOnlyList<StemModelPack> OfficialCatalog { get; } =
    [
        new StemModelPack(
                Id: "scnet_fast_4s_fp16",
                DisplayName: "SCNet Fast 4-Stem Pack (FP16 ONNX, MIT)",
                FileName: "scnet_fast_4s_fp16.onnx",
                ApproximateSizeMb: 76,
                ExpectedSha256Hex: string.Empty,
                DownloadUrl: "https://downloads.example/ai-packs/" +
                             "scnet_fast_4s_fp16.onnx",
                LicenseNotice: "MIT: Optional local fast CPU/GPU 4-stem pack (Vocals / Drums / Bass / Other)",
                EngineTier: StemEngineMode.NeuralFast,
                MinRamGb: 8.0,
                MinGpuVramGb: 0.0),

        new StemModelPack(
                Id: "htdemucs_v4_4s_fp16",
                DisplayName: "HTDemucs v4 4-Stem Master Pack (FP16 ONNX, MIT)",
                FileName: "htdemucs_v4_4s_fp16.onnx",
                ApproximateSizeMb: 84,
                ExpectedSha256Hex: string.Empty,
                DownloadUrl: "https://downloads.example/ai-packs/" +
                             "htdemucs_v4_4s_fp16.onnx",
                LicenseNotice: "MIT: Optional local balanced 4-stem pack (Vocals / Drums / Bass / Other)",
                EngineTier: StemEngineMode.NeuralFast,
                MinRamGb: 8.0,
                MinGpuVramGb: 2.0),

        new StemModelPack(
                Id: "melband_roformer_studio_hd",
                DisplayName: "Mel-Band RoFormer Studio HD Pack (FP16 ONNX, MIT)",
                FileName: "melband_roformer_studio_hd.onnx",
                ApproximateSizeMb: 240,
                ExpectedSha256Hex: string.Empty,
                DownloadUrl: "https://downloads.example/ai-packs/" +
                             "melband_roformer_studio_hd.onnx",
                LicenseNotice: "MIT: Optional local Studio HD vocal/instrumental separation pack (DirectML/GPU recommended)",
                EngineTier: StemEngineMode.NeuralStudioHd,
                MinRamGb: 12.0,
                MinGpuVramGb: 4.0),
    ];

    public string ModelsDirectory => _modelsDirectory;

    /// <summary>
    /// Returns one state per pack in catalog order, and a null catalog means OfficialCatalog. An
    /// invalid pack filename throws from ResolvePackPath and ends the whole listing.
    /// </summary>
    public IReadOnlyList<InstalledStemModelState> InspectCatalog(
            IReadOnlyList<StemModelPack>? catalog = null)
    {
        IReadOnlyList<StemModelPack> list = catalog ?? OfficialCatalog;
        var result = new List<InstalledStemModelState>(list.Count);
        foreach (StemModelPack pack in list)
        {
            result.Add(InspectPack(pack));
        }

        return result;
    }

    /// <summary>
    /// Accepts only a bare file name, rejecting blanks, ".." and either separator. This keeps every
    /// resolved path directly inside the models directory.
    /// </summary>
    private string ResolvePackPath(StemModelPack pack)
    {
        if (string.IsNullOrWhiteSpace(pack.FileName)
                        || !string.Equals(pack.FileName, Path.GetFileName(pack.FileName), StringComparison.Ordinal)
                        || pack.FileName.Contains("..", StringComparison.Ordinal)
                        || pack.FileName.IndexOfAny(new[] { '/', '\\' }) >= 0)
        {
            throw new ArgumentException(
                    "Invalid stem model pack filename '" + pack.FileName + "'.", nameof(pack));
        }

        return Path.Combine(_modelsDirectory, pack.FileName);
    }

    /// <summary>
    /// A missing file gives NotInstalled. An empty or unreadable file gives ChecksumMismatch with
    /// size 0 and no hash. A hash mismatch gives ChecksumMismatch with the real size and hash, and
    /// anything else gives Verified.
    /// </summary>
    public InstalledStemModelState InspectPack(StemModelPack pack)
    {
        ArgumentNullException.ThrowIfNull(pack);

        string path = ResolvePackPath(pack);
        if (!File.Exists(path))
        {
            return new InstalledStemModelState(
                    pack,
                    StemModelPackStatus.NotInstalled,
                    path,
                    0,
                    null);
        }

        try
        {
            var fi = new FileInfo(path);
            if (fi.Length <= 0)
            {
                return new InstalledStemModelState(
                        pack,
                        StemModelPackStatus.ChecksumMismatch,
                        path,
                        0,
                        null);
            }

            string actual = ComputeFileSha256Hex(path);
            // The expected hash is trimmed and compared case-insensitively, because
            // ComputeFileSha256Hex returns lowercase. An empty expected hash skips the comparison,
            // so any non-empty readable file counts as Verified.
            string expected = (pack.ExpectedSha256Hex ?? string.Empty).Trim();
            if (expected.Length > 0 && !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                return new InstalledStemModelState(
                        pack,
                        StemModelPackStatus.ChecksumMismatch,
                        path,
                        fi.Length,
                        actual);
            }

            return new InstalledStemModelState(
                    pack,
                    StemModelPackStatus.Verified,
                    path,
                    fi.Length,
                    actual);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O and access errors, including failures while hashing, report ChecksumMismatch
            // rather than throwing.
            return new InstalledStemModelState(
                    pack,
                    StemModelPackStatus.ChecksumMismatch,
                    path,
                    0,
                    null);
        }
    }

    /// <summary>
    /// Copies a user-downloaded ONNX file into the app model directory.
    /// </summary>
    public InstalledStemModelState InstallFromLocalFile(
            StemModelPack pack,
            string sourceFilePath)
    {
        // All source checks (existence, non-empty, hash) run before the models directory is
        // touched, so a rejected file changes nothing on disk.
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);
        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException(
                    "ONNX stem model file not found.", sourceFilePath);
        }

        var sourceInfo = new FileInfo(sourceFilePath);
        if (sourceInfo.Length <= 0)
        {
            throw new InvalidDataException(
                    "ONNX stem model file '" + sourceFilePath + "' is empty.");
        }

        string actual = ComputeFileSha256Hex(sourceFilePath);
        string expected = (pack.ExpectedSha256Hex ?? string.Empty).Trim();
        if (expected.Length > 0 && !string.Equals(
                actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                    $"SHA-256 mismatch for {pack.FileName}: expected {pack.ExpectedSha256Hex}, got {actual}.");
        }

        Directory.CreateDirectory(_modelsDirectory);
        string destinationPath = ResolvePackPath(pack);
        string fullSourcePath = Path.GetFullPath(sourceFilePath);
        string fullDestinationPath = Path.GetFullPath(destinationPath);
        // If the source already is the destination, the copy is skipped and the file is reported
        // as Verified in place.
        if (!string.Equals(fullSourcePath, fullDestinationPath, StringComparison.OrdinalIgnoreCase))
        {

            // The process id and a GUID make the temporary name unique per attempt. Because it
            // sits beside the destination, the later Move is a rename within one directory.
            string tempDestinationPath =
                    destinationPath + "." + Environment.ProcessId + "."
                    + Guid.NewGuid().ToString("N")
                    + ".tmp";
            try
            {
                File.Copy(sourceFilePath, tempDestinationPath, overwrite: true);
                // The destination is replaced only after a full copy exists, so a failed copy
                // never leaves a partial model under the real name.
                File.Move(tempDestinationPath, destinationPath, overwrite: true);
            }
            finally
            {
                // Cleanup runs whenever the temporary file remains after a failure, and any delete
                // error is swallowed so the original exception propagates.
                if (File.Exists(tempDestinationPath))
                {

                    try
                    {
                        File.Delete(tempDestinationPath);
                    }
                    catch
                    {

                    }
                }
            }
        }

        // The size and hash are taken from the source file as validated before copying.
        return new InstalledStemModelState(
                pack,
                StemModelPackStatus.Verified,
                destinationPath,
                sourceInfo.Length,
                actual);
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    public static string ComputeFileSha256Hex(string filePath)
    {
        using FileStream stream = File.OpenRead(filePath);
        byte[] hash = System.Security.Cryptography.SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
