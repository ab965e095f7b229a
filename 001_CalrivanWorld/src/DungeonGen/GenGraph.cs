/*
 * Immutable records describe one generated room's floor, kind, template and box, and a dungeon's
 * recipe bundling hall rules, scoring rules, attempts and floors.
 */
using Calrivan.World.Ports;

namespace Calrivan.World.DungeonGen;

public sealed record GenRoom(
    string Name,
    byte Floor,
    DungeonRoomKind Kind,
    string Template,
    GenRect Box,
    GenRosterSet? Rosters);

public sealed record GenRecipe(
    string Id,
    string DungeonId,
    GenHallRules Hall,
    GenScoreRules Score,
    int Attempts,
    GenFloorRecipe[] Floors,
    string Prefix = "f");
