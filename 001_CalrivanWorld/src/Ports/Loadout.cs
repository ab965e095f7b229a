using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// What an entity has in its hands. The hands and the ranged slot hold entity
/// ids. SwapReadyAt is a tick, not a clock time.
/// </summary>
public readonly record struct Loadout(uint MainHand, uint OffHand, uint Ranged, Weapon Weapon,
    long SwapReadyAt, MovesetDef Moveset = null)
{
    /// <summary>
    /// Two-handed comes only from the moveset; with no moveset it is false.
    /// </summary>
    public bool TwoHanded => Moveset?.Code == MovesetDef.CodeTwoHanded;
}
