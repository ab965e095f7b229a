using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Infrastructure event emitted by the world's gameplay use cases when a player's swing lands on a monster.
/// </summary>
/// <param name="Player">The player index whose swing landed.</param>
/// <param name="Monster">The entity that was struck.</param>
/// <param name="AtMs">Wall-clock ms when the hit landed.</param>
/// <param name="Damage">Damage applied.</param>
/// <param name="Killed"><c>true</c> when the hit killed the monster.</param>
public sealed record SwingHitEvent(
    int Player,
    EntityId Monster,
    long AtMs,
    int Damage,
    bool Killed)
    : SimEvent
{
    /// <summary>The attack id that produced this hit. Defaults to "PlayerSwing1".</summary>
    public AttackId Attack { get; init; } = AttackId.PlayerSwing1;

    /// <summary>Whether the hit was a crit.</summary>
    public bool Crit { get; init; }

    /// <summary>The attack's <see cref="DamageType"/> as applied to this monster.</summary>
    public DamageType Type { get; init; }

    /// <summary>The attack's magic element affinity.</summary>
    public DamageAffinity Affinity { get; init; }

    /// <summary>Whether the attack applied a burn.</summary>
    public bool Burn { get; init; }

    /// <summary>Whether the monster was immune to this hit.</summary>
    public bool Immune { get; init; }
}

/// <summary>
/// An arrow left the bow. Carries the launch data needed to simulate the arrow's flight.
/// </summary>
/// <param name="Player">The player index whose arrow this is.</param>
/// <param name="Arrow">The arrow id.</param>
/// <param name="DrawTicks">Bow draw length in ticks.</param>
/// <param name="Damage">Damage the arrow deals.</param>
/// <param name="SpeedMmPerTick">Arrow speed in mm per tick.</param>
/// <param name="RangeMm">Arrow range in mm.</param>
public sealed record ArrowReleasedEvent(
    int Player,
    ushort Arrow,
    int DrawTicks,
    int Damage,
    int SpeedMmPerTick,
    int RangeMm)
    : SimEvent
{
    /// <summary>Which arrow kind was loosed.</summary>
    public ShotKind Shot { get; init; }

    /// <summary>The attack id. Defaults to "PlayerArrow".</summary>
    public AttackId Attack { get; init; } = AttackId.PlayerArrow;
}

/// <summary>
/// An arrow reached a terminal state this tick (wall hit, monster hit, or expiry).
/// </summary>
public sealed record ArrowEndedEvent(
    int Player,
    ushort Arrow,
    EntityId Monster,
    int X,
    int Y)
    : SimEvent
{
    /// <summary>Why the arrow ended (Hit / Wall / Expired).</summary>
    public ArrowEndReason Reason { get; init; }

    /// <summary>The surface the arrow stuck on. Defaults to <see cref="SurfaceMaterial.Earth"/>.</summary>
    public SurfaceMaterial Material { get; init; } = SurfaceMaterial.Earth;

    /// <summary>Arrow velocity along X when it ended.</summary>
    public int Vx { get; init; }

    /// <summary>Arrow velocity along Y when it ended.</summary>
    public int Vy { get; init; }

    /// <summary>The arrow's attack id. Defaults to "PlayerArrow".</summary>
    public AttackId Attack { get; init; } = AttackId.PlayerArrow;
}
