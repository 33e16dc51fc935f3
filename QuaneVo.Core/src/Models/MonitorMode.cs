/*
 * Lists monitoring simulations, from studio and mono sum to consumer and club systems.
 */
namespace QuaneVo.Core.Models;

public enum MonitorMode
{
    Studio,
    MonoSum,
    Smartphone,
    CarStereo,
    ClubPa,
    Ns10Studio,
}
