using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Set the standing with a faction to a value.</summary>
public sealed record TestStandingCommand(Faction Faction, int Value) : Command;

/// <summary>Spawn the NPCs of a zone.</summary>
public sealed record SpawnNpcsCommand(uint Zone) : Command;

/// <summary>Start a conversation with an NPC.</summary>
public sealed record TalkCommand(EntityId Npc) : Command;

/// <summary>Take a choice in the open conversation: the node chosen from and the
/// index of the choice in it.</summary>
public sealed record DialogueChooseCommand(EntityId Npc, int Node, int Choice) : Command;

/// <summary>Leave the open conversation without taking a choice.</summary>
public sealed record DialogueCloseCommand : Command;

/// <summary>Set the character's origin, stoker rank and folk charm, which dialogue
/// conditions read.</summary>
public sealed record SetDialogueTagsCommand(EntityId Character, byte Origin, byte StokerRank,
    bool FolkCharm) : Command;
