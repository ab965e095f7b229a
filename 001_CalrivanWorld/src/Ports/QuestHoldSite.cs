namespace Calrivan.World.Ports;

/// <summary>The extra spawn points a quest wave draws from (the one board's own
/// suppressor charms plus these), in the order the quest list gives them.</summary>
public readonly record struct QuestHoldSite(uint Site, int X, int Y, uint Species, int PerWave)
{
    /// <summary>
    /// Passes every field through in the same positional order; nothing here checks the coordinates
    /// or PerWave.
    /// </summary>
    public SpawnHoldPoolCommand ToCommand() => new(Site, X, Y, Species, PerWave);
}
