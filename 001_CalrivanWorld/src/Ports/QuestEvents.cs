using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A character's quest changed.</summary>
public sealed record QuestChangedEvent(EntityId Character, int Quest) : SimEvent;

/// <summary>The quest of Character completed at simulation Tick.</summary>
public sealed record QuestCompletedEvent(EntityId Character, uint Quest, long Tick) : SimEvent;
