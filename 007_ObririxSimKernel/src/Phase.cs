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

    // The modules' own names for their slots. Each runs in the kernel phase it belongs to; a
    // system that publishes events sits in Publish.
    Setup = Pre, Index = Pre, PreStep = Pre, BeforeNeed = Pre, BeforePrepare = Pre, BeforeSimulation = Pre,
    Changes = Pre, Send = Pre,
    Update = Simulate, Gameplay = Simulate, Integrate = Simulate, Movement = Simulate, Bodies = Simulate,
    Step = Simulate, Craft = Simulate, Statuses = Simulate, Encounter = Simulate, Hazards = Simulate,
    Fixed = Simulate, Simulation = Simulate, World = Simulate, Lifecycle = Simulate, Apply = Simulate,
    Execute = Simulate, Contacts = Simulate, Effects = Simulate, Spawn = Simulate,
    Resolution = Resolve, Deliver = Resolve,
    Aftermath = Post, PostPhysics = Post, SimulationPost = Post, Late = Post, CleanUp = Post,
    Projection = Publish, Present = Publish, View = Publish, Publication = Publish, Reactions = Publish,
    Commit = Publish, Events = Publish,
}
