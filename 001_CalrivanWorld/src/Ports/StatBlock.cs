using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// The derived stats of one creature at one level, with one gear set — one consistent block for
/// everything that reads a creature's numbers. Computed, never stored: a creature's level and gear
/// are all it is read out of, so a stored block could only disagree with them.
/// </summary>
public readonly record struct StatBlock(
    int Level,
    int Xp,
    int Might,
    int Finesse,
    int Lore,
    int Vigour,
    int HealthMax,
    int StaminaMax,
    int StaminaPerSecond,
    int FocusCap,
    int ArmourPerMille,
    int Poise,
    int RotResistance,
    int CritPerMille,
    WeightClass Weight);
