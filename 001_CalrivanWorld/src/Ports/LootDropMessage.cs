namespace Calrivan.World.Ports;

/// <summary>
/// One rolled entry of a boss's loot chest: an item, its count, and the
/// trade hold it carries into the pile the chest's <b>owner</b> picks up.
/// </summary>
/// <param name="TradeUntilTick">
/// <c>0</c> for a combat drop; the kill tick plus the trade hold for a
/// guardian carrier drop — the carried item follows the normal pile
/// rules, so an uncarried copy runs out of trade exactly like a slain
/// mob's drop.
/// </param>
public readonly record struct LootDropMessage(
    uint Def,
    ushort Count,
    uint SourceDef,
    uint TradeParty,
    long TradeUntilTick);
