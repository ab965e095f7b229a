using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A committed step outcome — WHAT HAPPENED at the swing. Presentation outlet: the
/// ledger row the outcome layer votes on and names. <see cref="Action"/> is the authority
/// verb id the host resolved (CraftAction — never a wall time); Grade/Band ride the wire
/// present at every layer BUT DO NOTHING on v0 (DomainDesign §4) — the bind. Host-keyed:
/// Player identifies the VIEWER (rule 8), matching the other host events.</summary>
public sealed record WorkStepEvent(
    int Player,
    EntityId Entity,
    WorkState State,
    WorkOutcome Outcome,
    byte Action,
    SwingGrade Grade,
    FinishBand Band) : SimEvent;
