/*
 * Immutable record of detected machine hardware: cores, SIMD support, RAM and GPU.
 */
namespace QuaneVo.Core.Ai;

public sealed record MachineHardwareSnapshot(
    int LogicalCores,
    bool HasAvx2,
    bool HasArmNeon,
    double TotalRamGb,
    string GpuName,
    double EstimatedGpuVramGb,
    bool HasGpuAcceleration);
