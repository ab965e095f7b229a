using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// ─────────────────────────────────────────────────────────────────────────────
// The rune books: the catalog of rune definitions, the rules' constants, each
// caster's rune state (focus and a ready clock per socket) and the rune
// commands.
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>The rune books' catalog: a lookup table from rune hash to
/// <see cref="RuneDef"/>, read-only once built.</summary>
public sealed class RuneBook
{
    public static readonly RuneBook Empty = new(Array.Empty<RuneDef>());
    private readonly Dictionary<uint, RuneDef> _byHash = new();
    /// <summary>
    /// When two definitions share a hash, the later one wins.
    /// </summary>
    public RuneBook(IReadOnlyList<RuneDef> defs) { foreach (var b in defs) _byHash[b.Hash] = b; }
    /// <summary>
    /// Hash 0 never resolves. Both 0 and unknown hashes give null.
    /// </summary>
    public RuneDef Of(uint hash) => hash != 0 && _byHash.TryGetValue(hash, out var b) ? b : null;
    public int Count => _byHash.Count;
}

/// <summary>The books' constants, one home — every number a handler or
/// system reads.</summary>
public static class RuneRules
{
    /// <summary>
    /// Must match the three ReadyAt fields in RuneState.
    /// </summary>
    public const int Sockets = 3;
    public const int LastLightHoldTicks = 100;
    public const int UnbrokenStamina = 15;
    public const int PerfectGuardGain = 25;
    public const int MeleeHitGain = 5;
    public const int ArrowHitGain = 3;
    public const int DrainAfterTicks = 500;
    public const int DrainEveryTicks = 50;
    public const int SocketFee = 10;
    public const int BurnStepTicks = 25;
    /// <summary>
    /// In thousandths, so 1250 scales by 1.25: 80 becomes 100.
    /// </summary>
    public const int WetLightningPerMille = 1250;
    public const int WetFrostHoldTicks = 25;
    /// <summary>The socket a bar slot maps to, or -1 when the slot lies outside
    /// the sockets.</summary>
    public static int DefaultSocket(int barSlot) => barSlot >= 0 && barSlot < Sockets ? barSlot : -1;
    /// <summary>The slot a weapon's runes live in: the bow's in the ranged
    /// slot, every other weapon's in the main hand.</summary>
    public static ItemSlot WeaponSlot(Weapon weapon) =>
        weapon == Weapon.Bow ? ItemSlot.Ranged : ItemSlot.MainHand;
}

/// <summary>The rune books' live state per caster: focus and a ready clock
/// per socket.</summary>
public struct RuneState
{
    /// <summary>
    /// A clock far below any tick makes every socket ready at once. A quarter of long.MinValue
    /// leaves room to add or subtract a cooldown without overflowing.
    /// </summary>
    public static readonly RuneState Ready = new()
    {
        ReadyAt0 = long.MinValue / 4, ReadyAt1 = long.MinValue / 4, ReadyAt2 = long.MinValue / 4
    };
    public int Focus;
    public long ReadyAt0, ReadyAt1, ReadyAt2;            // per-socket ready clocks
    /// <summary>
    /// Any socket other than 0 or 1, including -1 or 3, reads socket 2, so callers must range-check
    /// first.
    /// </summary>
    public readonly long ReadyAt(int socket) => socket switch { 0 => ReadyAt0, 1 => ReadyAt1, _ => ReadyAt2 };
    /// <summary>
    /// As with ReadyAt, any socket other than 0 or 1 writes socket 2.
    /// </summary>
    public void SetReadyAt(int socket, long tick)
    { if (socket == 0) ReadyAt0 = tick; else if (socket == 1) ReadyAt1 = tick; else ReadyAt2 = tick; }
    public override readonly string ToString() => $"focus{Focus} ready@{ReadyAt0}/{ReadyAt1}/{ReadyAt2}";
}

// ─────────────────────── commands ───────────────────────

public sealed record RuneCastCommand(byte Socket) : Command
{
    public long ViewMs { get; init; }
    public CastAim Aim { get; init; }
    public int AimMm { get; init; }
}
public sealed record RuneSocketCommand(byte Weapon, byte Socket, byte BagSlot) : Command;
public sealed record RuneUnsocketCommand(byte Weapon, byte Socket, byte BagSlot) : Command;
public sealed record SetSocketCommand(EntityId Entity, ItemSlot Slot, byte Socket, uint Rune) : Command;
public sealed record RuneStartCommand(EntityId Entity, int Caster, uint Rune, long ViewMs) : Command
{
    public byte Rank { get; init; }
    public CastAim Aim { get; init; }
    public int AimMm { get; init; }
}
public sealed record StarterRuneCommand(EntityId Entity) : Command;
public sealed record TestFocusCommand(int Focus) : Command;
