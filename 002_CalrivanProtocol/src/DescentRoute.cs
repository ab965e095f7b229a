using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

// a run's difficulty layer: a Warning that pays embers for a harder run
// or a Boon it gives:
//   EachArena   applies in every route slot, else the last one
//   Hunt        the pack's spawns join the arrival, hunting
//   Pack        extra creeps, leashed to their arena
//   CreepAfter  ticks of par before the creep starts, -1 for none
//   CreepEvery  ticks between that creep's waves
//   Sparks      sparks given at the start
//   Ration      a ration given
//   FreeRerolls rerolls a Boon line cannot charge
internal sealed record RouteModifier(string Id, RouteKind Kind, string Name, int Embers)
{
    // the leash of a pack when the act sets none
    public const int DefaultLeashMm = 30000;

    public bool EachArena { get; init; }
    public bool Hunt { get; init; }
    public IReadOnlyList<(string Species, int Count)> Pack { get; init; } = [];
    public int CreepAfterTicks { get; init; } = -1;
    public int CreepEveryTicks { get; init; }
    public int Sparks { get; init; }
    public bool Ration { get; init; }
    public int FreeRerolls { get; init; }
    public uint Hash => ContentId.Hash(Id);

    public RunRouteCommand Command => new(Embers, FreeRerolls, CreepAfterTicks, CreepEveryTicks);

    // the arming commands, and the hunt's arrival waves; the band's usual
    // wanderers are the caller's
    public List<Command> Start(DescentAct act, DescentLevel level, int party,
        IReadOnlyDictionary<string, MonsterSpeciesDef> species, out List<Command> arrival)
    {
        // the route command always comes first, even when nothing else is added
        var commands = new List<Command> { Command };
        arrival = [];
        if (Sparks > 0) commands.Add(new AddSparksCommand(Sparks));
        // without a pack or a route slot there is nothing to spawn, and the arrival stays empty
        if (Pack.Count == 0 || level.RouteSlots.Count == 0) return commands;
        var groups = new List<EncounterFile.Group>();
        // with three route slots, EachArena walks slots 0 to 2, else only slot 2
        for (int i = EachArena ? 0 : level.RouteSlots.Count - 1; i < level.RouteSlots.Count; i++)
            foreach ((string creature, int size) in Pack)
                groups.Add(new(level.RouteSlots[i].Name, creature, size, act.Objectives?.LeashMm ?? DefaultLeashMm));
        // when hunting, every command from the spawns goes to the arrival, not only the pack
        // spawns; only those are marked hunting
        foreach (Command command in act.Spawns(groups, party, species))
            // a hunt's creatures go to the arrival, hunting
            (Hunt ? arrival : commands).Add(Hunt && command is SpawnEncounterCommand pack
                ? pack with { Hunt = true } : command);
        return commands;
    }
}

// the band's route file: the Warnings and Boons a level offers.
// RiseTicks is the frame's rise, StandRadiusMm the stand-and-trade range,
// PullTicks the negotiation window
internal sealed record DescentRoute(int RiseTicks, int StandRadiusMm, int PullTicks,
    IReadOnlyList<RouteModifier> Modifiers)
{
    public RouteModifier? ByHash(uint hash)
    {
        // Parse keeps ids and hashes unique, so at most one modifier matches
        foreach (RouteModifier modifier in Modifiers) if (modifier.Hash == hash) return modifier;
        return null;
    }
}
