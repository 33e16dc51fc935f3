/*
 * Lists the stem separation engine modes and the states a stem model pack can be in: not
 * installed, verified or checksum mismatch.
 */
namespace QuaneVo.Core.Ai;

public enum StemEngineMode
{
    AnalyticRealtime = 0,

    NeuralFast = 1,

    NeuralStudioHd = 2,
}

public enum StemModelPackStatus
{
    NotInstalled,
    Verified,
    ChecksumMismatch,
}
