/*
 * Immutable records for gathering: two commands setting skill experience or node charges, and
 * events for a gather starting, each judged swing, a completed gather and its stop reason.
 */
using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Unlike AddSkillXpCommand, this command names no entity and takes Skill as a signed int.
/// </summary>
public sealed record TestSkillXpCommand(int Skill, int Xp) : Command;

public sealed record TestNodeChargesCommand(int Charges) : Command;

public sealed record GatherStartedEvent(int Player, EntityId Entity, int Node, WorkKind Work, long StartMs) : SimEvent;

public sealed record SwingJudgedEvent(int Player, EntityId Entity, SwingGrade Grade, int Progress, long JudgedMs) : SimEvent;

public sealed record GatheredEvent(int Player, EntityId Entity, int Node, uint NodeKind, bool Flawless) : SimEvent;

public sealed record GatherStoppedEvent(int Player, EntityId Entity, GatherStop Reason) : SimEvent;
