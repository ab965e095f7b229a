using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// One reaction between an element and a state already on a monster — how much of the base hit it
/// adds, the poise and focus it brings, how far it chains, and whether it ends the state.
/// </summary>
public sealed record ReactionDef(string Id, DamageType Element, ReactionState State) : IDef
{
    public const string TypeName = "reaction";

    /// <summary>The most a reaction may add, per mille of the base hit.</summary>
    public const int MaxPerMille = 5000;
    public const int MaxChainRangeMm = 12000;
    public const int MaxPoise = 1000;
    public const int MaxFocus = 100;

    /// <summary>
    /// Worked out once when the record is built; a `with` copy keeps it even if Id is changed.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>Of the base hit, the reaction is worth this much again.</summary>
    public int DamagePerMille { get; init; } = 1000;

    /// <summary>Toward the monster's poise meter.</summary>
    public int Poise { get; init; }

    /// <summary>The state ends where the reaction lands; only a burning state can be ended.</summary>
    public bool EndsState { get; init; }

    /// <summary>How far the reaction chains, in millimetres.</summary>
    public int ChainRangeMm { get; init; }

    public int Focus { get; init; }

    public string Sound { get; init; } = "";

    /// <summary>
    /// Field order and widths make up the canonical form, so any change here changes every output
    /// written.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteByte((byte)Element);
        w.WriteByte((byte)State);
        w.WriteInt32(DamagePerMille);
        w.WriteInt32(Poise);
        // One byte, 1 or 0.
        w.WriteByte(EndsState ? (byte)1 : (byte)0);
        w.WriteInt32(ChainRangeMm);
        w.WriteInt32(Focus);
        w.WriteString(Sound);
    }

    public static ReactionDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "element", "state", "damage_per_mille", "poise", "ends_state", "chain_range_mm", "focus", "sound");
        var id = DefJson.Str(e, "id");
        var def = new ReactionDef(id, DamageTypes.Parse(id, DefJson.Str(e, "element")), ParseState(id, DefJson.Str(e, "state")))
        {
            DamagePerMille = DefJson.Int(e, "damage_per_mille", 1000),
            Poise = DefJson.Int(e, "poise", 0),
            EndsState = DefJson.Bool(e, "ends_state", false),
            ChainRangeMm = DefJson.Int(e, "chain_range_mm", 0),
            Focus = DefJson.Int(e, "focus", 0),
            Sound = DefJson.Str(e, "sound"),
        };
        // These checks run on parsed values, in this order, so the first broken rule is the one
        // reported.
        if (!StaffAttunement.Attunes(def.Element)) throw new FormatException($"reaction {id}: element must be fire, frost or lightning");
        if (def.EndsState && def.State != ReactionState.Burning) throw new FormatException($"reaction {id}: only a burning state can be ended");
        // Bounds are inclusive. DamagePerMille 1500 on a base hit of 40 adds 60.
        if (def.DamagePerMille is < 0 or > MaxPerMille || def.Poise is < 0 or > MaxPoise || def.Focus is < 0 or > MaxFocus || def.ChainRangeMm is < 0 or > MaxChainRangeMm)
            throw new FormatException($"reaction {id}: damage_per_mille 0 to {MaxPerMille}, poise 0 to {MaxPoise}, focus 0 to {MaxFocus}, chain_range_mm 0 to {MaxChainRangeMm}");
        return def;
    }

    private static ReactionState ParseState(string id, string name) => name switch
    {
        "burning" => ReactionState.Burning,
        "chilled" => ReactionState.Chilled,
        _ => throw new FormatException($"reaction {id}: unknown state '{name}' (burning, chilled)"),
    };
}

/// <summary>The defs a pack declares, in id order.</summary>
public sealed class ReactionBook
{
    /// <summary>
    /// Codes are indexes below 64, so each fits in the byte Code of ReactionEvent.
    /// </summary>
    public const int MaxCount = 64;

    private readonly ReactionDef[] _defs;

    public ReactionBook(IReadOnlyList<ReactionDef> defs)
    {
        if (defs.Count > MaxCount) throw new FormatException($"reactions: at most {MaxCount}");
        _defs = new ReactionDef[defs.Count];
        // Copied so the sort below leaves the caller's list in its order.
        for (var i = 0; i < defs.Count; i++) _defs[i] = defs[i];
        // A code is a position in ordinal id order, so adding a def can shift the codes of every
        // def after it.
        Array.Sort(_defs, (a, b) => string.CompareOrdinal(a.Id, b.Id));
    }

    public int Count => _defs.Length;

    /// <summary>null for a code nothing declares, and for an empty book.</summary>
    public ReactionDef? At(int code) => (uint)code < (uint)_defs.Length ? _defs[code] : null;

    /// <summary>
    /// A swing lands with <paramref name="element"/> on a monster that <paramref name="burning"/> or
    /// <paramref name="chilled"/>; the first def whose element matches and whose state is on is the
    /// reaction — -1 when none does.
    /// </summary>
    public int Find(DamageType element, bool burning, bool chilled)
    {
        for (var i = 0; i < _defs.Length; i++)
        {
            var def = _defs[i];
            // When several defs match, the one with the lowest id wins.
            if (def.Element == element && (def.State == ReactionState.Burning ? burning : chilled)) return i;
        }
        return -1;
    }

    /// <summary>An empty book: a game with nothing in it changes nothing.</summary>
    public static readonly ReactionBook Empty = new(Array.Empty<ReactionDef>());
}

/// <summary>Which elements a staff can be attuned to — fire, frost and lightning.</summary>
public static class StaffAttunement
{
    /// <summary>
    /// Parse rejects a reaction whose element fails this check.
    /// </summary>
    public static bool Attunes(DamageType type) => type is DamageType.Fire or DamageType.Frost or DamageType.Lightning;
}

/// <summary>A player's hit set off a reaction on a monster.</summary>
public sealed record ReactionEvent(int Player, EntityId Monster, byte Code, long AtMs) : SimEvent;
