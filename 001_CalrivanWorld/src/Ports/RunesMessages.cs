// C# port of GiantDotKit/Core/World/Sim/Ports/RunesMessages.gd

using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Typed payloads of the hand-crafted message contracts the Runes
/// domain consumes but this split defines no Messages.gd for
/// (DamageMessage / FocusGrantMessage / SlowMessage live in
/// <see cref="DomainMessages"/>).
/// </summary>
public sealed record TestSocketCommand(byte Weapon, byte Socket, uint Rune) : Command;

public readonly record struct RuneHealMessage(int Amount);

/// <summary>
/// As a readonly record struct, default(RuneHoldMessage) has zero Ticks, zero BossTicks and Frost
/// false. That matches what the initializer gives, so a defaulted value and a two-argument
/// construction agree on Frost.
/// </summary>
public readonly record struct RuneHoldMessage(int Ticks, int BossTicks)
{
    /// <summary>
    /// Frost is not a positional parameter, so the two-argument constructor and Deconstruct leave
    /// it out. Set it with an initializer, as in new RuneHoldMessage(30, 10) { Frost = true }. It
    /// still counts in equality and ToString.
    /// </summary>
    public bool Frost { get; init; } = false;
}

public readonly record struct ChillMessage(int Ticks, int BossTicks, int Rime);

public readonly record struct TauntMessage(EntityId Caster, int Hold, bool Force);

/// <summary>The rune/magic HUD's event payload (consumed by the WorldRoot
/// adapter via the [SimSide.Client] push; defined sim-side, adapter-owned
/// presenter).</summary>
public sealed record RuneEvent(
        int Player,
        EntityId Caster,
        RuneEventKind Kind,
        uint Rune,
        int X,
        int Y,
        byte Facing,
        long AtMs) : SimEvent
{
    /// <summary>Which cast caught it: the active weapon's CastSlot (0=Left,
    /// 1=Right — the bumper cycling), 255 for command/auto-tap
    /// catches. The HUD's W13 section-highlight source — mechanism
    /// event-carried exactly like `Aim`, named source/target resolved
    /// adapter-side at the consume-time index snapshot.</summary>
    public byte Socket { get; init; } = 255;

    /// <summary>Per-kind origin aim-frame tag (W6) — meaningful on the two
    /// migrated turn-point-origin emit sites only (CastAura / PickRune's plain
    /// hold); the passive 12 sites keep an exact `Origin`.</summary>
    public CastAim Aim { get; init; } = CastAim.Facing;

    /// <summary>The resolved length (mm) of a CAST_DISTANCE-origin cast, forwarded
    /// here out of the kernel-owned pending action so the client need not re-read it
    /// (or re-derive it). Meaningful on CastAura everywhere, and on the two passive
    /// CAST_DISTANCE sites (BlizzardScepter ground zone, Gungnir bolt) where
    /// `Aim == CastDistance` names the codomain; 0 on every summoned-aim cast and
    /// every flat/weapon-front event. Transported bit-identically (no quantization),
    /// for the HUD's cast range-preview and its no-server-query §2 form.</summary>
    public int AimMm { get; init; } = 0;
}

/// <summary>Transient 3s spellbook-focus display payload. `Focus` is the LIVE
/// value after the change; `Delta` is the signed change (upstream's per-orb
/// caught-amount / mana_return semantics).</summary>
public sealed record FocusChangedEvent(EntityId Player, int Focus, int Delta) : SimEvent;
