using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Ask the run to hold the Lag's bind bound to <c>BoundMs</c> for the balance suite this
/// frame (Stage 20.5). The session stays pure (invariant #14): it rejects a bound past
/// <see cref="BalanceConstants.LagBindBound"/> here, replies with a <c>"lag bind exceeds
/// bound"</c> note, and leaves the run's clamp untouched; the canonical run applies the
/// accepted bound itself at the top of its frame loop. A plain command that mutates nothing —
/// its live effect is on the <see cref="WorldSnapshot"/> (<c>LagBindMs</c>, <c>LagReady</c>).
/// </summary>
public sealed record LagCommand(int BoundMs) : Command
{
}

/// <summary>
/// Override the dodge classifier's next result to <c>Kind</c> for one frame (Stage 20.5,
/// contract: sim testability). The classifier never knows there is a test — the deterministic
/// random stream advances exactly as usual, only the chosen branch is replaced, and the
/// attempt still draws its steer sign. <see cref="DodgeKind.Sourceless"/> is rejected
/// (<c>"test dodge kind must be Near or Far"</c>): a fake dodge has to be able to land at all.
/// Queues into next frame's window; a command never changes a value it reports back.
/// </summary>
public sealed record TestDodgeKindCommand(DodgeKind Kind) : Command
{
}

/// <summary>
/// Place a stub body — an entity carrying a <see cref="BodyComponent"/> at tile
/// <c>(X, Y)</c> — ahead of the combat subset (Stage 20.6).
/// </summary>
public sealed record AddBodyCommand(EntityId Entity, BodyKind Kind, int X, int Y) : Command
{
}

/// <summary>
/// Start one Monster spawn at tile <c>(X, Y)</c> (Stage 20.8 — the dock-host's
/// <c>POST /admin/spawn</c>; superseded for wave shaping by
/// <see cref="AdminSpawnCommand"/>).
/// </summary>
public sealed record SpawnMonsterCommand(int X, int Y) : Command
{
}

/// <summary>
/// Admin wave: start <c>Count</c> Monsters of catalog species <c>Species</c>
/// (Stage 20.9), each at a slot spawn point on a ring of radius
/// <see cref="RingMm"/> around the first living Hero — the batch spread evenly
/// round the ring — then reseat the director's 30 s re-eval cadence from
/// <c>TimeMs</c> so reinforcements don't land in the same frame as the admin
/// wave. A dead source (none alive) or an empty census (no renderable maps),
/// a zero count, or one over <see cref="MaxCount"/> rejects with one look-
/// point miss note naming the reason; a <see cref="SimFrame.MonsterCap"/>
/// shortfall spawns what fits — best-effort, like one tick — and reports the
/// shortfall as a note, never an error. Acceptance queues no event; the
/// payloads arrive as <see cref="MonsterSpawn"/> events within the spawn-
/// travel window.
/// </summary>
public sealed record AdminSpawnCommand(uint Species, int Count) : Command
{
    /// <summary>Admin-wave count cap (mirrors the Lag's <c>2–8</c> per-press cap).</summary>
    public const int MaxCount = 8;

    /// <summary>The ring radius around the first Hero, in millimetres.</summary>
    public const int RingMm = 4000;
}

/// <summary>
/// Queue one synthetic-Wolf operation for the next frame (Stage 20.9 — the
/// security task: the Wolf-carve kill-check baton nudges and removes live
/// enemies, and through them only the sim-confined population entry points —
/// never a kit path, never the win chain). <see cref="TestWolfOp.Nudge"/>
/// steers toward the first living Hero (or along <c>(Dx, Dy)</c> ahead of it);
/// <see cref="TestWolfOp.Remove"/> despawns. Orphans are fizzled next frame
/// with one reason per <c>(order, species)</c>; acceptance queues no event.
/// </summary>
public sealed record TestWolfCommand(TestWolfOp Op, int Dx, int Dy) : Command
{
    /// <summary>|<c>Dx</c>|, |<c>Dy</c>| cap for a nudge order, in millimetres.</summary>
    public const int MaxOffsetMm = 3000;

    /// <summary>|<c>Dx</c>|, |<c>Dy</c>| cap for a LIVE-Wolf move, in millimetres.</summary>
    public const int MaxLiveOffsetMm = 12000;

    /// <summary>The synthetic-Wolf species operated on — frozen at acceptance.</summary>
    public uint Species { get; init; }
}

/// <summary>
/// Spawn the night's whole-camp 75 % members (SRD §4) ahead of the combat subset (Stage
/// 20.7) — one per (band × combat class), same and higher bands, in the site-seeded
/// composition order, each rooted at its own live population site (fresh role roll),
/// fleeing, Blackout-gated. Same and higher bands' fell (portal-return point + camp bell)
/// additionally spawns FLEEING OWNER-ALLIED hold squads helping at their home site
/// (Stage 20.10): Knights/Mages → that site's OWN keep, Rogues → the Caravan — the band is
/// file-order capital site 1 / specs site 2 / crossing site 3 / harbor site 4. One
/// frame-stamped note per fell (<c>monster fell helps</c> / <c>band fell helps</c>);
/// typed refusals fizzle without consuming: <c>night already started</c> (the guard; note
/// <c>night members refused: night already started</c>); <c>unknown camp</c> (name=<Camp>;
/// note name=Camp); <c>camp not fell</c> (name=<Site> — the not-fallen half on its own, a
/// different note hook; note name=Site).
/// </summary>
public sealed record SpawnNightMembersCommand(int Camp) : Command
{
}

/// <summary>
/// Test hook — materialize one HOLD squad at a keep site around a
/// given origin (Stage 20.10; <c>session.spawn_hold_pool</c>).
/// <para>Fields: <c>site</c> is the capital site index, <c>x</c>/<c>y</c> the squad
/// origin (the state frames' ints), <c>species</c> the monodraw species (band 1 —
/// an unknown or unloaded species fizzles per-slot with an unknown-species note),
/// <c>count</c> the slot request (0..12; 0 is a validated no-op). Queued into the
/// next frame's window; the orchestrator answers in its <c>TestResult</c>, never a
/// sim-core note. Not a term of the public reference (doc/architecture.md §4.2).</para>
/// </summary>
public sealed record SpawnHoldPoolCommand(uint Site, int X, int Y, uint Species, int Count) : Command
{
}

/// <summary>One frame's own-holder order for one holder (Stage 20.10) — queued into the
/// sim by the canonical run ahead of the next <c>Sim.Frame</c> when capital control flipped
/// to a Rogue. <c>Site</c> is the finish site the holder must secure; the holder runs the
/// finish-order leg of the hold-a-site goal to it (frontline if it dies) from its own port.</summary>
public readonly record struct HoldOrderMessage(uint Site, EntityId Holder);
