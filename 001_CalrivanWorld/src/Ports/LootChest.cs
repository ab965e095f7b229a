using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A boss's **trade-held loot chest**, spawned by the kill (sim
/// <c>D-aftermath-lifecycle</c>): an extension of the mob — it takes the
/// boss's place, wears its look, joins the world like the boss did, and
/// is deliberately not the boss (<see cref="Bounty"/>s configured by
/// boss def do not match it).
/// </summary>
/// <remarks>
/// <see cref="Monster"/> is the chest's entity id and lives in the mob
/// facet's own id space (<c>MobFacetMap</c>): the facet spawns chests
/// through its monster bed and hooks, and a lane whose id map has no
/// bindings thereby has an inert chest facet.
/// </remarks>
public readonly record struct LootChest(
    uint Id,
    uint Boss,
    EntityId Monster,
    int X,
    int Y,
    uint Party,
    long SpawnTick);
