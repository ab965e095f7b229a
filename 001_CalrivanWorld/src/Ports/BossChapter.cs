using System.Buffers.Binary;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// A boss's summons: the escorts it sends in, as data - a role, an attack-species
// id, and a count range drawn from Min to Max.
public sealed record BossSummon(string Role, string Species, int Min, int Max)
{
    // The escort's species hash, for the draw.
    public uint SpeciesHash { get; } = ContentId.Hash(Species);
}

// A boss's break meter: it fills either by hits ("hits") or by a share of the
// boss's hit points ("damage_percent"), scaled by the number of players.
public sealed record BossMeter(bool Hits, int PerPlayer)
{
    public const string ByHits = "hits";
    public const string ByDamagePercent = "damage_percent";

    // What the players must fill between them: PerPlayer hits apiece ("hits"), or
    // PerPlayer percent of its maximum hit points apiece, at least one ("damage_percent").
    public long Need(int players, int maxHp)
    {
        // Zero or fewer players count as one, so the meter always needs something to fill.
        var n = players < 1 ? 1 : players;
        // The percent truncates before scaling by players: maxHp 1000, PerPlayer 5, 3 players
        // gives 50 * 3 = 150; maxHp 10, PerPlayer 5 gives 0, raised to 1.
        return Hits
            ? (long)PerPlayer * n
            : IntMath.Max(1, (long)maxHp * PerPlayer / 100 * n);
    }
}
