using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A free loot pile on the ground, awaiting pickup by its <see cref="Owner"/>.
/// </summary>
/// <remarks>
/// <para>
/// Coordinates are Q16.16 fixed-point, the same convention as the along-run
/// event positions, so a pile sits at a precise point in a corridor.
/// </para>
/// <para>
/// <see cref="TradeUntilTick"/> is the spawn tick plus the trade hold; the
/// spawn side computes it, so the server compares against
/// <see cref="Calrivan.Core.Ports.ITimeProvider.CurrentTick"/>. <see cref="long"/>
/// because player ticks are an open-ended counter (<c>risk-latticing.md</c>
/// forbids a wrapping value; the trade hold is not in the mob facet).
/// </para>
/// </remarks>
/// <param name="Id">
/// The pile's owner-entity id, stable within the run. The mob facet's
/// air opcode resolves this id to a candidate owner before consulting
/// its pile projection — the run-time entity wiring half of the
/// mob-kill loop slice.
/// </param>
public readonly record struct LootPile(
    uint Id,
    EntityId Owner,
    int X,
    int Y,
    uint Def,
    ushort Count,
    uint SourceDef,
    uint TradeParty,
    long TradeUntilTick,
    long ExpiresTick);
