using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Sets which loot-table place the server plants monster kills from, and
/// how many rolls a kill gets (the pick levers, <c>loot-and-use.md</c>).
/// </summary>
/// <param name="BonusRolls">
/// Added to <b>every</b> kill's rolls (default 0; the server clamps
/// 0–2: one free roll, or a third at the price of a free trade). Rolls
/// beyond a table's first re-roll falling through the place's ordered
/// tables (<c>GetTablesFallThrough</c>) — the server composes on the
/// adapter's generation; non-fall-through tables ignore it.
/// </param>
/// <remarks>
/// Sent once after connect by game setups that ship loot from monsters
/// (the v1 game); without it — and with a <see cref="Place"/> the
/// server's table store lacks — waves drop nothing, the nothing-dropping
/// fallback of <c>RunLoot</c>.
/// </remarks>
public sealed record SetLootPlaceCommand(uint Place) : Command
{
    /// <inheritdoc cref="SetLootPlaceCommand"/>
    public int BonusRolls { get; init; }
}

/// <summary>
/// Published when a monster kill rolled loot (security
/// <c>D-monster-killing</c> §4): a free pile landed <b>in the owner's run
/// contribution</b> — a side effect of defeating the monster, not an
/// ability of it. Adapters can learn what dropped without parsing
/// TileBlob deltas.
/// </summary>
public sealed record LootDroppedEvent(
    EntityId Owner,
    EntityId Monster,
    uint Def,
    ushort Count) : SimEvent;
