using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Accept a quest at its giver.
public sealed record QuestAcceptCommand(EntityId Npc, uint Quest) : Command;

/// Turn a completed quest in at its turn-in NPC.
public sealed record QuestTurnInCommand(EntityId Npc, uint Quest) : Command;

/// Drop an active quest.
public sealed record QuestAbandonCommand(uint Quest) : Command;

/// Answer an Interact objective: you are standing at its point.
public sealed record QuestInteractCommand(uint Quest, int Objective) : Command;
