/*
 * Sets the level and stat caps. Per-mille values are thousandths, so 600 is 60%.
 */
namespace Calrivan.World.Ports;

/// <summary>Levelling's authored caps.</summary>
public static class StatLimits
{
    public const int MaxLevel = 50;
    public const int ArmourCapPerMille = 600;
    public const int CritCapPerMille = 50;
    public const int CritDamagePerMille = 1500;
}
