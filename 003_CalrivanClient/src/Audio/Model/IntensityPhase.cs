/*
 * Lists four intensity phases, Steady through Release, fixed at 0 to 3.
 */
namespace Calrivan.Client.Audio.Model;

public enum IntensityPhase
{
    Steady = 0,
    Attack = 1,
    Hold = 2,
    Release = 3,
}
