using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A skill experience credit.</summary>
public sealed record SkillXpEvent(int Player, EntityId Entity, uint Skill, int Xp, int Level) : SimEvent
{
    /// <summary>
    /// Each property takes its value from the matching constructor parameter and stays init-only.
    /// </summary>
    public int Player { get; init; } = Player;
    public EntityId Entity { get; init; } = Entity;

    /// <summary>The skill id.</summary>
    public uint Skill { get; init; } = Skill;

    /// <summary>Accumulated XP in that skill.</summary>
    public int Xp { get; init; } = Xp;

    /// <summary>Derived skill level after applying this credit.</summary>
    public int Level { get; init; } = Level;
}
