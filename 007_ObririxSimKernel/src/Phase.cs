namespace Obririx.Sim.Kernel;

/// <summary>
/// Tick phases. The runner owns phase ordering — modules cannot reorder phases.
/// Read access to component tables is restricted to <see cref="Pre"/>; all writes
/// during <see cref="Pre"/> stage into intent buffers and are marshalled at the
/// <see cref="Resolve"/> boundary. See docs/design/01-architecture.md §2.5
/// and docs/design/09-time-semantics.md §10.4.
/// </summary>
public enum Phase
{
    /// <summary>Session input drain — reserved, empty in chunk 3.</summary>
    Commands,

    /// <summary>Read-only access; intent writes; emit commands. VISIBILITY lives here.</summary>
    Pre,

    /// <summary>Pure compute over intent buffers; per-partition RNG; write tables.</summary>
    Simulate,

    /// <summary>Kernel marshal; entity spawn/despawn + despawn cascade; event aggregate;
    /// cross-module command execution.</summary>
    Resolve,

    /// <summary>Derived facts computed post-structural; derived component-state rebinds (e.g. resolved
    /// ability↔instance peers after spawns/censuses). Still the built-in structural sweep.</summary>
    Post,

    /// <summary>AbilityPreviews — derived metadata only, never a packet trigger.</summary>
    Publish,

    // The world modules' own slots, each a phase of its own, run where Phases.InOrder puts them.
    // Names that stand for one slot share its value.
    Setup, PreStep, BeforeNeed, BeforePrepare, BeforeSimulation, Send, Commit, Movement, Craft, Statuses,
    Changes, Simulation, Apply, Effects, Spawn, Update, Gameplay, Bodies, Step, Deliver, Index, Integrate,
    Encounter, World, Reactions, PostPhysics, SimulationPost, Late, CleanUp, Hazards, Events, Fixed,
    Contacts = Movement, Lifecycle = Movement, Execute = Movement, Resolution = Movement,
    Aftermath = Deliver,
    Projection = Publish, Present = Publish, View = Publish, Publication = Publish,
}
