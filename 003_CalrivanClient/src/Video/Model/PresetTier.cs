/*
 * Quality tiers zero to three; Handheld is 3, numerically above High.
 */
namespace Calrivan.Client.Video.Model;

public enum PresetTier
{
    Low,
    Medium,
    High,
    Handheld
}
