using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// Engine-adapter events: these carry the identity/reason the transport needs but the
// gameplay deliberately doesn't carry — where the body was and recently facing,
// which player the SFX belongs to, etc.

/// <summary>Player N is down and waiting for their own key, ending the lie-in.</summary>
/// <param name="KillerKind"><see cref="KillerKind.Environment"/> for drown/burn/inkfall (no
/// living credit to count); <see cref="KillerKind.Entity"/> for a fishman.</param>
/// <param name="AutoRiseAtTick">Headless safety valve (scenario plays have no client to send
/// <c>RESPAWN</c>): an idle player rises here anyway so a scripted run cannot wedge on a lie-in
/// nobody will answer. This is the Godot client's 10 s auto-respawn (<c>main.gd</c>
/// <c>RESPAWN_AUTO_S</c>) moved below the port — it is not game timing, so it has no place on
/// the wire or in the transport.</param>
public sealed record PlayerDownEvent(int Player, EntityId Killer, long RiseAtTick)
    : SimEvent
{
    /// <summary>What put the player down; only Entity targets accrue a combat kill.</summary>
    public KillerKind KillerKind { get; init; } = KillerKind.RootWolf;

    /// <summary>The landing blow's gameplay effect id. <see cref="AttackId.None"/> for
    /// environment deaths and (for now) fishmen — the source has the same two holes
    /// (combat.gd / brain_system.gd drop it), so the on-wire round trip still sends nothing
    /// attacker-derived; the field exists now so a future streak stat reads instead of guessing.</summary>
    public AttackId Attack { get; init; } = AttackId.None;

    /// <summary>Auto rise time (the §State comment above); moved below the port for the same
    /// reason as the 0.55 s intangibility grace dropping off the wire.</summary>
    public long AutoRiseAtTick { get; init; } = -1L;

    /// <summary>
    /// What the player carried back up, minus food: the gameplay's per-kind accounting
    /// (<c>DeathPenalty.TakenHits</c>), resolved below the port so the transport never
    /// re-derives the hit weights; the public projection re-emits it as safe death feedback.
    /// All zero for environment deaths (which drop the kit whole, not by kind).
    /// </summary>
    public TakenHits Hits { get; init; } = default;
}
