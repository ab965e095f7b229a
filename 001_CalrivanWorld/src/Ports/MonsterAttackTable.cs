namespace Calrivan.World.Ports;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;

/// <summary>The monster arsenal as the loaded packs declare it: each action's move and clip, and each species' moves and wire action cells.
/// Built once per resolved defs (<see cref="For"/>) and cached on it, so lookups are table reads, not scans of the attack defs.</summary>
public sealed class MonsterAttackTable
{
    readonly AttackCodes _codes;
    // keyed by the species' Hash, sorted once at construction: the species lookups are a binary search. The parallel tables hold the rows
    // per species.
    readonly uint[] _species;
    readonly MonsterAttack[][] _moves;
    readonly byte[][] _wire;
    /// <summary>Each action's move, indexed by action byte; null where no attack cell sits.</summary>
    readonly MonsterAttack?[] _byAction = new MonsterAttack?[256];
    /// <summary>Each action's animation clip, indexed by action byte.</summary>
    readonly string[] _clips = new string[256];

    /// <summary>The table over the shipped packs, built lazily on its first use.</summary>
    public static MonsterAttackTable Shipped => s_shipped.Value;

    /// <summary>The table of a resolved defs, built once per defs.</summary>
    public static MonsterAttackTable For(DefDb defs) => s_tables.GetValue(defs, static d => new MonsterAttackTable(d));

    private MonsterAttackTable(DefDb defs)
    {
        // Codes are resolved before both loops, since each loop needs an attack's first cell code.
        _codes = AttackCodes.For(defs);
        var byId = new SortedDictionary<string, AttackDef>(StringComparer.Ordinal);
        // every repeat cell of an attack maps to that attack's move for the cell and to its clip.
        foreach (var a in defs.All<AttackDef>("monsters"))
        {
            // A repeated id keeps the last def seen, and the species lookups below resolve against
            // that one.
            byId[a.Id] = a;
            var first = _codes.Of(a.Id);
            for (int i = 0; i < a.Repeats; i++)
            {
                // Cells run on from the attack's first code, e.g. first 40 with 3 repeats fills
                // cells 40, 41 and 42. A cell past 255 falls outside the 256-entry tables and
                // throws.
                var at = (byte)first + i;
                _byAction[at] = a.ToAttack(first, i);
                _clips[at] = a.Clip;
            }
        }
        // the species sorted by hash; each species' moves follow its roles in listed order.
        var species = defs.All<MonsterSpeciesDef>("monsters");
        var sorted = new MonsterSpeciesDef[species.Count];
        for (int i = 0; i < sorted.Length; i++) sorted[i] = species[i];
        // The hash order is what the BinarySearch in MovesOf and ActionsOf relies on.
        System.Array.Sort(sorted, static (a, b) => a.Hash.CompareTo(b.Hash));
        _species = new uint[sorted.Length];
        _moves = new MonsterAttack[sorted.Length][];
        _wire = new byte[sorted.Length][];
        for (int s = 0; s < sorted.Length; s++)
        {
            var def = sorted[s];
            _species[s] = def.Hash;
            var moves = new MonsterAttack[def.Roles.Count];
            // the wire's move cells: every repeat cell of the role-ordered attacks, then the species' status cells (`ExtraActions`).
            var cells = new List<byte>();
            for (int i = 0; i < moves.Length; i++)
            {
                var attack = def.AttackFor(def.Roles[i]);
                // A role naming an undefined attack fails the whole build rather than leaving a
                // null move.
                if (!byId.TryGetValue(attack, out var def2))
                    throw new InvalidOperationException($"monsters: species {def.Id} names attack {attack} for '{def.Roles[i]}', which the packs do not define");
                var first = _codes.Of(def2.Id);
                moves[i] = def2.ToMove(first);
                for (int r = 0; r < def2.Repeats; r++) cells.Add((byte)((byte)first + r));
            }
            var extra = ExtraActions(def);
            for (int i = 0; i < extra.Length; i++) cells.Add(extra[i]);
            // Wire indexes are 1-based with 0 meaning none, so at most 31 cells give indexes 1 to
            // 31.
            if (cells.Count > 31)
                throw new InvalidOperationException($"monsters: species {def.Id} shows {cells.Count} actions, more than the wire's {31}");
            _moves[s] = moves;
            _wire[s] = cells.ToArray();
        }
    }

    static readonly byte[] CommonExtras = [8, 9, 10];
    static readonly byte[] ReactionExtras = [8, 9];
    static readonly byte[] ChargeExtras = [6, 7, 8, 9];

    /// <summary>A species' status cells after its role-listed attacks: the charge set when its script has a <c>charge</c> block, the common
    /// set for a common-rank species, the reaction set otherwise.</summary>
    public static ReadOnlySpan<byte> ExtraActions(MonsterSpeciesDef sp)
        => sp?.Script is { } script && script.BlockMove("charge") >= 0 ? ChargeExtras : sp?.Rank == MonsterRank.Common ? CommonExtras : ReactionExtras;

    /// <summary>A move by attack code (the action the wire carries); null past the pack's attacks.</summary>
    public MonsterAttack? Of(AttackId id) => _byAction[(int)id];

    /// <summary>A move by attack name, the code resolved through the attack codes and read as <see cref="Of(AttackId)"/> does. Null for an
    /// unknown name.</summary>
    public MonsterAttack? Of(string id) => _codes.TryOf(id, out var code) ? _byAction[(int)code] : null;

    /// <summary>The animation clip behind a monster action byte (null past the attacks).</summary>
    public string ClipOf(byte action) => _clips[action];

    /// <summary>The species' moves; empty for an unknown species.</summary>
    public ReadOnlySpan<MonsterAttack> MovesOf(uint species)
    {
        // Valid only because _species was sorted ascending by hash at construction.
        int i = System.Array.BinarySearch(_species, species);
        return i >= 0 ? _moves[i] : [];
    }

    /// <summary>The species' wire action cells (index+1 = command): the role-listed attacks' cells, then the status extras. Empty for an
    /// unknown species.</summary>
    public ReadOnlySpan<byte> ActionsOf(uint species)
    {
        int i = System.Array.BinarySearch(_species, species);
        return i >= 0 ? _wire[i] : [];
    }

    /// <summary>An action's index into the species' cells (index+1 = command), 0 when the species does not list it.</summary>
    public byte WireIndex(uint species, byte action)
    {
        // Action 0 always maps to index 0, even if a species listed a 0 cell.
        if (action == 0) return 0;
        var cells = ActionsOf(species);
        // The first match wins, e.g. cells [40, 41, 8] and action 41 give index 2.
        for (int i = 0; i < cells.Length; i++) if (cells[i] == action) return (byte)(i + 1);
        return 0;
    }

    /// <summary>A wire index back to the action cell, 0 for index 0 or one past the species' cells.</summary>
    public byte FromWire(uint species, byte index)
    {
        if (index == 0) return 0;
        var cells = ActionsOf(species);
        // Index 1 is cells[0]; an index past the last cell gives 0 rather than throwing.
        return index <= cells.Length ? cells[index - 1] : (byte)0;
    }

    /// <summary>
    /// Keyed weakly on the DefDb instance, so a table lives only as long as its defs. Under a race
    /// the factory may run more than once, but only one result is kept.
    /// </summary>
    static readonly ConditionalWeakTable<DefDb, MonsterAttackTable> s_tables = [];
    /// <summary>
    /// Lazy's default mode builds the shipped table once, even with concurrent first callers.
    /// </summary>
    static readonly System.Lazy<MonsterAttackTable> s_shipped = new(() => For(HgContent.Shipped));
}
