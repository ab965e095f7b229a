using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// The pure render-state half of one pressable dungeon point — an entry
/// toggle, a power-up switch or the fridge: its id and kind, whether it is
/// on, and the fridge's `Rotted` and `Held` bits.
/// </summary>
public readonly record struct DungeonPointState(uint Id,
    DungeonPointKind Kind, bool On, bool Rotted = false, bool Held = false);
