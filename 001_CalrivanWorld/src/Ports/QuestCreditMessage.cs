using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>One credit against a quest objective.</summary>
public readonly record struct QuestCreditMessage(QuestObjectiveKind Kind, uint Subject, int Amount);
