using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Switch a character's quest on.</summary>
public sealed record QuestGrantCommand(EntityId Character, uint Quest) : Command;

/// <summary>Record that a character has discovered a quest.</summary>
public sealed record QuestFoundCommand(EntityId Character, uint Quest) : Command;

/// <summary>Command-only state import for content harnesses.</summary>
public sealed record TestQuestCommand(TestQuestOp Op, int Index) : Command;

/// <summary>
/// Start every village in a zone without walking to the village circle.
/// This is a test/replay command, not a player ability.
/// </summary>
public sealed record ActivateVillagesCommand(uint Zone) : Command;

/// <summary>Test activation for the Kindle ability.</summary>
public sealed record KindleCommand(uint Village) : Command;
