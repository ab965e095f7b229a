using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Grants skill experience to an entity.
/// </summary>
public sealed record AddSkillXpCommand(EntityId Entity, uint Skill, int Xp) : Command;
