/*
 * Record that groups a recipe, a seed and an attempt number with read-only lists of rooms and
 * doors.
 */
using System.Collections.Generic;

namespace Calrivan.World.DungeonGen;

public sealed record GenLayout(
    GenRecipe Recipe,
    ulong Seed,
    int Attempt,
    IReadOnlyList<GenRoom> Rooms,
    IReadOnlyList<GenDoor> Doors);
