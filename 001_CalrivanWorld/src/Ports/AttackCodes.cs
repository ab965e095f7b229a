using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// The one code table for every attack the packs define: monster attacks, cast runes and
// moveset moves share a single id space. Codes are assigned in ordinal id order, so they are
// a pure function of the loaded content. Ids are the durable form - diagnostics and pack
// references speak them; the wire speaks the byte.
public sealed class AttackCodes
{
    // Codes below this are not given to defs. Each id takes `Repeats` consecutive codes
    // (one for a rune or a moveset move), in id order.
    public const byte FirstDefCode = 11;

    /// <summary>
    /// One table per DefDb instance, kept only as long as that DefDb lives.
    /// </summary>
    static readonly ConditionalWeakTable<DefDb, AttackCodes> s_tables = new();

    static readonly Lazy<AttackCodes> s_shipped = new(() => For(HgContent.Shipped));

    public static AttackCodes Shipped => s_shipped.Value;

    public static AttackCodes For(DefDb defs) => s_tables.GetValue(defs, d => new AttackCodes(d));

    readonly string[] _ids;
    readonly byte[] _codes; // sorted by id, for the reverse lookup
    readonly string[] _idOf = new string[byte.MaxValue + 1]; // by code
    readonly Source[] _sourceOf = new Source[byte.MaxValue + 1]; // by code

    enum Source : byte
    {
        None,
        Monster,
        Cast,
        Move,
    }

    AttackCodes(DefDb defs)
    {
        // Ordinal sorting makes the codes depend only on the ids, not on load order or culture.
        var all = new SortedDictionary<string, (int Repeats, Source Source)>(
            StringComparer.Ordinal
        );
        foreach (var a in defs.All<AttackDef>("monsters"))
            Add(all, a.Id, a.Repeats, Source.Monster);
        foreach (var rune in defs.All<RuneDef>("runes"))
            if (rune.HasAttack)
                Add(all, rune.Id, 1, Source.Cast);
        foreach (var w in defs.All<WeaponFamilyDef>("stats"))
        {
            if (w.Moveset is not { } moveset)
                continue;
            foreach (var m in moveset.Moves)
                Add(all, m.Attack, 1, Source.Move);
            foreach (var m in moveset.Charged)
                Add(all, m.Attack, 1, Source.Move);
        }

        _ids = new string[all.Count];
        _codes = new byte[all.Count];
        int code = FirstDefCode;
        var i = 0;
        foreach (var (id, (repeats, source)) in all)
        {
            // A content set with more attack codes than a byte holds is refused.
            if (code + repeats > _idOf.Length)
                throw new InvalidOperationException(
                    $"attack codes: {id} is past the last code ({_idOf.Length - 1}); the packs define too many attacks"
                );
            _ids[i] = id;
            // Only the first code of each id is kept. Both arrays follow the sorted order, which
            // the binary search needs.
            _codes[i++] = (byte)code;
            for (var k = 0; k < repeats; k++, code++)
            {
                _idOf[code] = id;
                _sourceOf[code] = source;
            }
        }
    }

    static void Add(
        SortedDictionary<string, (int, Source)> all,
        string id,
        int repeats,
        Source source
    )
    {
        // Monster attacks, runes and moves may not reuse each other's ids.
        if (!all.TryAdd(id, (repeats, source)))
            throw new InvalidOperationException(
                "attack codes: two attacks have the id " + id
                    + " (attack defs, runes and moveset moves share one id space)"
            );
    }

    // The code of an attack id; throws for an attack no def defines.
    public AttackId Of(string id) =>
        TryOf(id, out var code)
            ? code
            : throw new KeyNotFoundException("attack codes: no def carries the attack " + id);

    public bool TryOf(string id, out AttackId code)
    {
        // The same ordinal comparer as the dictionary, or the search misses.
        var at = Array.BinarySearch(_ids, id, StringComparer.Ordinal);
        // An unknown id yields 0, which is below FirstDefCode and so never a def's code.
        code = (AttackId)(at >= 0 ? _codes[at] : (byte)0);
        return at >= 0;
    }

    // The id a code names, null for a code no def holds.
    public string IdOf(AttackId code) => _idOf[(byte)code];

    public bool IsCast(AttackId code) => _sourceOf[(byte)code] == Source.Cast;
}
