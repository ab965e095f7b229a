using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>One concrete thing the player must do: its kind, target, count and position. TargetHash is computed once at construction; an empty target hashes to 0.</summary>
public sealed record QuestObjective(QuestObjectiveKind Kind, string Target, int Count, int X, int Y)
{
    /// <summary>
    /// Computed once at construction, so a with-expression that changes Target keeps the old hash;
    /// a null Target throws here.
    /// </summary>
    public uint TargetHash { get; } = Target.Length == 0 ? 0 : ContentId.Hash(Target);

    /// <summary>The species the player must kill; empty when unset.</summary>
    public string Species { get; init; } = "";

    /// <summary>Per-wave count for streak objectives.</summary>
    public int PerWave { get; init; }

    /// <summary>The dungeon id hash this objective is locked to - 0 = the home capsule.</summary>
    public uint Dungeon { get; init; }

    /// <summary>True when this objective counts the current session: a home-scoped one (<see cref="Dungeon"/> 0) while no dungeon is running, or the dungeon whose id matches while one is.</summary>
    public bool LivesIn(IDungeonView dungeon) => Dungeon == 0 ? !dungeon.Active : dungeon.Active && dungeon.Data.Id == Dungeon;
}
