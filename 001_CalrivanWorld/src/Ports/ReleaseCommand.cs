using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// One "loose" press of the attack toss (<c>Space</c> / GTK1 <c>do_release</c>/<c>do_rise</c>).
/// The bow has no trigger-hold mode: a quick press-and-release shoots a single arrow (GTK1
/// <c>main_input_fly_key</c>), so the binding injects a <see cref="ReleaseCommand"/> (the aim
/// snapshot the View derived) and a <see cref="RiseCommand"/> together on the key-down edge.
/// Neither Port carries a World type; the World adapter owns both and translates them into the
/// domain commands.
/// </summary>
public sealed record ReleaseCommand(int AimX, int AimY) : Command
{
    /// <summary>
    /// Defaults to -1 rather than 0 when the sender leaves it unset, so an unset time differs from
    /// a zero one.
    /// </summary>
    public long ViewMs { get; init; } = -1;

    public long FlashMs { get; init; } = -1;

    public EntityId Target { get; init; }
}

/// <summary>
/// The release half of a <see cref="ReleaseCommand"/>: the bow's reset to the rest pose
/// (GTK1 <c>do_rise</c>). See <see cref="ReleaseCommand"/>.
/// </summary>
public sealed record RiseCommand : Command;

/// <summary>Test-only: a keyboard toggle of the DEBUG test-reviving corpse shooting (<c>V</c>).</summary>
public sealed record TestRevivingCommand(bool On) : Command;

/// <summary>
/// Test-only: a keyboard toggle of the DEBUG test-kill (<c>K</c>). Plain <c>K</c> kills the
/// target (the player, GTK1 <c>main_input_kill_me_key</c>); with <c>&lt;ctrl&gt;</c>
/// (<see cref="All"/>) it kills every living character but the player (<c>main_input_puppet_key</c>).
/// </summary>
public sealed record TestKillCommand : Command
{
    /// <summary>
    /// Defaults to false, so a plain command kills only the target; set it only for the ctrl
    /// variant.
    /// </summary>
    public bool All { get; init; }
}

/// <summary>Test-only: knock the target down by <paramref name="Percent"/>% of its health.</summary>
public sealed record TestBlowCommand(int Percent) : Command
{
    /// <summary>
    /// These init-only extras take part in record equality, so two blows with equal Percent but
    /// different Species or Heavy compare unequal.
    /// </summary>
    public uint Species { get; init; }

    public bool Heavy { get; init; }
}

/// <summary>
/// Test-only: resurrect the target at exactly <paramref name="MaxHp"/> max/current points.
/// </summary>
public sealed record AddHealthCommand(EntityId Entity, int MaxHp) : Command;

/// <summary>Test-only: kill the target, unscored.</summary>
public sealed record RemoveHealthCommand(EntityId Entity) : Command;
