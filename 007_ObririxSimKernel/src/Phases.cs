namespace Obririx.Sim.Kernel;

/// <summary>The per-tick driver runs these phases in this fixed order.</summary>
public static class Phases
{
    /// <summary>Simulation tick length in milliseconds (= 50 ticks per second). Sim timers
    /// due-check in TICK units: expected ticks = milliseconds / this.</summary>
    public const int TickMilliseconds = 20;

    /// <summary>50 — the tick rate derived from <see cref="TickMilliseconds"/>.</summary>
    public const int TicksPerSecond = 1000 / TickMilliseconds;

    /// <summary>
    /// Per-tick driver order. Commands run first, so their effects are visible to every later phase
    /// of the same tick.
    /// </summary>
    public static readonly Phase[] InOrder =
    {
        Phase.Commands,
        Phase.Pre, Phase.Setup, Phase.PreStep, Phase.BeforeNeed, Phase.BeforePrepare, Phase.BeforeSimulation,
        Phase.Send, Phase.Commit,
        // Spawn (the monsters' brains) runs before Movement (combat), which reads the strikes,
        // respawns and heals they send this tick.
        Phase.Simulate, Phase.Spawn, Phase.Movement, Phase.Craft, Phase.Statuses, Phase.Changes, Phase.Simulation, Phase.Apply,
        Phase.Effects, Phase.Update, Phase.Gameplay, Phase.Bodies, Phase.Step, Phase.Deliver,
        Phase.Index, Phase.Integrate, Phase.Encounter, Phase.World,
        Phase.Resolve, Phase.Reactions,
        Phase.Post, Phase.PostPhysics, Phase.SimulationPost, Phase.Late, Phase.CleanUp, Phase.Hazards,
        Phase.Events, Phase.Fixed,
        Phase.Publish,
    };

    /// <summary>A phase's place in <see cref="InOrder"/>.</summary>
    public static int Rank(Phase phase) => Array.IndexOf(InOrder, phase);
}
