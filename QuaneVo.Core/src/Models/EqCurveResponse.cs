/*
 * Carries an EQ response as parallel lists of frequencies and of gains for the stereo, mid and
 * side signals.
 */
namespace QuaneVo.Core.Models;

public sealed class EqCurveResponse
{
    public List<float> FreqsHz { get; set; } = new();
    public List<float> StereoDb { get; set; } = new();
    public List<float> MidDb { get; set; } = new();
    public List<float> SideDb { get; set; } = new();
}
