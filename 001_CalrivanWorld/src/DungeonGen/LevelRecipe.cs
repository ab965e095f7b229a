using System.Collections.Generic;

namespace Calrivan.World.DungeonGen;

/// <summary>
/// How levels are assembled: the number of levels, the arenas drawn per level from the pool,
/// and the landing, stair and boss arenas.
/// </summary>
public sealed record LevelRecipe(
    int Levels,
    int ArenasPerLevel,
    IReadOnlyList<ArenaShape> Pool,
    ArenaShape Landing,
    ArenaShape Stair,
    ArenaShape Boss)
{
    /// <summary>
    /// 2 metres between centers.
    /// </summary>
    public const int GapMm = 2000;
}
