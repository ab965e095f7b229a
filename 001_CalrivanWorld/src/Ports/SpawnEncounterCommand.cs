/*
 * Command spawning Count of a Species into a slot, with leash, level offset, scaling, hunting and
 * extra patterns.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record SpawnEncounterCommand(uint Slot, uint Species, int Count, int LeashMm) : Command
{
    public const int MaxCount = 16;
    public const int MaxLeashMm = 40_000;

    public int LevelOffset { get; init; }
    /// <summary>
    /// A per mille value of 1000 is a factor of one.
    /// </summary>
    public int HealthPerMille { get; init; } = 1000;
    public int DamagePerMille { get; init; } = 1000;
    public bool Hunt { get; init; }

    public const int MaxExtraPatterns = 1;
    public int ExtraPatterns { get; init; }
}
