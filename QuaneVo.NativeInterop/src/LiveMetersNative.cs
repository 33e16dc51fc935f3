/*
 * Sequential-layout snapshot of playback state and live meter values exchanged with the native
 * audio engine; the field order must match the engine's layout.
 */
using System.Runtime.InteropServices;

namespace QuaneVo.NativeInterop;

[StructLayout(LayoutKind.Sequential)]
internal struct LiveMetersNative
{
    public uint IsPlaying;
    public uint IsBypassed;
    public double PositionSecs;
    public double DurationSecs;
    public float PeakLeftDb;
    public float PeakRightDb;
    public float MomentaryLufs;
    public float CompGrDb;
    public float LimiterGrDb;
    public float StereoCorrelation;
    public float LoudnessMatchGainDb;
    public float LiveTruePeakDb;
}
