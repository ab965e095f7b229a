using Calrivan.World.Ports;

namespace Calrivan.World.DungeonGen;

/// <summary>One room template: its id, its kind, its footprint in millimetres,
/// its sockets, its switches, its required slots and its slot ids.</summary>
public sealed record GenTemplate(
    string Id,
    DungeonRoomKind Kind,
    int SizeXMm,
    int SizeZMm,
    GenSocket[] Sockets,
    string[] Switches,
    string[] RequiredSlots,
    string[] SlotIds);

/// <summary>The rosters offered for a set of slots.</summary>
public sealed record GenRosterSet(string[] Slots, string[] Rosters);

/// <summary>One step in a recipe's route: the kind its room fits, the template ids
/// that may fill it, its gate, how many it takes, its roster sets, and an optional
/// lock and placement.</summary>
public sealed record GenBeat(
    string Name,
    DungeonRoomKind Kind,
    string[] Templates,
    GenGate Gate,
    int Need,
    GenRosterSet[] Rosters,
    string Lock = null,
    string At = null);

/// <summary>A floor's whole spec: its mechanic, its main route, its side beats,
/// its loop count, and whether the route may shortcut.</summary>
public sealed record GenFloorRecipe(string Name, string Mechanic, GenBeat[] Path, GenBeat[] Sides, int Loops, bool Shortcut = false);
