using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>One offered stack — the slot it sits in, the item id, its def id and the count.</summary>
public readonly record struct TradeLine(byte Slot, long ItemId, uint Def, ushort Count);
