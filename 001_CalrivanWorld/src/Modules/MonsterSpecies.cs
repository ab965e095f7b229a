// The monster species defs, loaded from the packs ("monsters"): each species
// gains its move loadout by attack id, and a boss script's moves get their
// timings resolved at load.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Calrivan.World.Modules;

/// <summary>
/// A lookup of species defs by hash, sorted at construction and read-only after it.
/// </summary>
sealed class MonsterSpecies
{
    private readonly MonsterSpeciesDef[] _byHash;
    private readonly uint[] _hashes;
    /// <summary>The species "tardale:root_wolf": null when the packs declared
    /// none.</summary>
    private readonly MonsterSpeciesDef _default;

    private MonsterSpecies(MonsterSpeciesDef[] defs)
    {
        _byHash = defs;
        // This sorts the caller's array in place. _hashes mirrors it index for index, so Find can
        // binary-search.
        Array.Sort(_byHash, (a, b) => a.Hash.CompareTo(b.Hash));
        _hashes = new uint[_byHash.Length];
        for (int i = 0; i < _byHash.Length; i++) _hashes[i] = _byHash[i].Hash;
        // This has to run after _hashes is filled, because Find searches it.
        _default = Find(ContentId.Hash("tardale:root_wolf"));
    }

    /// <summary>Builds the table from the DefDb's monster species defs, each
    /// gaining its move loadout resolved by attack id. Fails when defs exist but
    /// no root wolf does, or when a boss names a species the packs do not
    /// define.</summary>
    public static MonsterSpecies From(DefDb defs)
    {
        var species = defs.All<MonsterSpeciesDef>("monsters");
        var attackTable = MonsterAttackTable.For(defs);
        var defs2 = new MonsterSpeciesDef[species.Count];
        for (int i = 0; i < defs2.Length; i++)
            defs2[i] = WithScriptMoves(species[i] with { Moves = attackTable.MovesOf(species[i].Hash).ToArray() });
        var table = new MonsterSpecies(defs2);
        // An empty DefDb builds an empty table. Any defs at all require the root wolf.
        if (defs.Count > 0 && table._default is null) throw new InvalidOperationException("monsters: the packs define no tardale:root_wolf");
        foreach (var def in defs2)
        {
            if (def.Boss is null) continue;
            // This runs only after the whole table is built, so a roster can name a species
            // declared later in the packs.
            foreach (var rosterId in def.Boss.SpeciesIds())
                if (table.Find(ContentId.Hash(rosterId)) is null) throw new InvalidOperationException($"monsters: species {def.Id} boss names {rosterId}, which the packs do not define");
        }
        return table;
    }

    /// <summary>Resolves a species' boss script: each move without its own
    /// interval runs on its attack's cooldown, a volley must repeat three times,
    /// and at most six moves may be timed.</summary>
    private static MonsterSpeciesDef WithScriptMoves(MonsterSpeciesDef d)
    {
        var script = d.Script;
        if (script is null) return d;                         // no script: the def stands as-is
        var moves = new BossScriptMove[script.Moves.Length]; // resolved copies, never mutating the parsed script
        for (int i = 0; i < moves.Length; i++)
        {
            var move = script.Moves[i];
            var def = d.Move(move.RoleIndex);
            // the volley's repeat count is fixed: a species overriding it fails
            // here, at load
            if (move.Block == "volley" && def.Repeats != 3)
                throw new InvalidOperationException($"monsters: species {d.Id}'s volley must repeat {3} times");
            // an interval line overrides the move's cooldown; a move without one
            // runs on its attack's cooldown
            moves[i] = move.IntervalTicks > 0 ? move : move with { IntervalTicks = def.CooldownTicks };
        }
        var resolved = script with { Moves = moves };
        int timedMoves = 0;
        // The six-move cap counts moves whose TimedClock is non-negative, checked on the resolved
        // script.
        for (int i = 0; i < moves.Length; i++) if (resolved.TimedClock(i) >= 0) timedMoves++;
        if (timedMoves > 6)
            throw new InvalidOperationException($"monsters: species {d.Id}'s script has more than {6} timed moves");
        return d with { Script = resolved };
    }

    public int Count => _byHash.Length;

    /// <summary>Whether the packs declared the root wolf.</summary>
    public bool Loaded => _default is not null;

    /// <summary>The root-wolf def; THROWS when nothing was declared, deliberately
    /// (callers check <see cref="Loaded"/> first).</summary>
    public MonsterSpeciesDef Default => _default ?? throw new InvalidOperationException("monsters: no species loaded (the world was built without the packs)");

    /// <summary>The species with the given hash; null when absent.</summary>
    public MonsterSpeciesDef Find(uint hash)
    {
        // BinarySearch returns a negative complement when the hash is absent. If hashes are
        // duplicated, it may match any one of them.
        int at = Array.BinarySearch(_hashes, hash);
        return at >= 0 ? _byHash[at] : null;
    }

    /// <summary>An empty table.</summary>
    public static readonly MonsterSpecies None = new(Array.Empty<MonsterSpeciesDef>());
}
