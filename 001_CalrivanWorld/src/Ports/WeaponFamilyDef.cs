using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Ports;

/// <summary>
/// A weapon family: the core attribute that scales its damage, the flat per-point rate or the
/// <see cref="Knees"/> that replace it, and optionally either a <see cref="Moveset"/> or a
/// <see cref="Landing"/> delay, never both.
/// </summary>
public sealed record WeaponFamilyDef(string Id, CoreAttribute Scaling, int PerMillePerPoint) : IDef
{
    public const string TypeName = "weapon_family";
    public const string SwordShield = "base:sword_shield";
    public const string Bow = "base:bow";

    /// <summary>
    /// Derived from the id alone, so changing the scaling, rate, knees or moveset leaves the hash
    /// as it was; those reach only the canonical bytes.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    public IReadOnlyList<int> Knees { get; init; } = Array.Empty<int>();

    /// <summary>
    /// This weapon's repertoire, or null for a weapon that does not carry one.
    /// </summary>
    public MovesetDef? Moveset { get; init; }

    /// <summary>
    /// The delay before a swing lands (<c>landing_ticks</c>), or <c>null</c>. A family that carries a
    /// <see cref="Moveset"/> has none: its moves land after their own wind-up.
    /// </summary>
    public SwordLanding? Landing { get; init; }

    /// <summary>The thousandths <paramref name="attribute"/> is worth, read off <see cref="Knees"/>, or the flat line.</summary>
    public long ScalePerMille(int attribute)
        => Knees.Count == 0 ? (long)PerMillePerPoint * IntMath.Max(0, attribute) : StatMath.Knee(attribute, Knees);

    /// <inheritdoc cref="IDef.WriteCanonical"/>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteByte((byte)Scaling);
        w.WriteInt32(PerMillePerPoint);
        // A flat-rate family writes no knee block at all. When knees exist, the marker byte and
        // the count come before the values.
        if (Knees.Count != 0)
        {
            w.WriteByte(193);
            w.WriteInt32(Knees.Count);
            for (var i = 0; i < Knees.Count; i++) w.WriteInt32(Knees[i]);
        }

        // Hashed only when declared, so every weapon whose moveset is absent keeps its historical hash.
        Moveset?.WriteCanonical(w);
        // Validate keeps these two exclusive, so at most one of them is written. It goes after the
        // moveset, and that order is part of the bytes.
        Landing?.WriteCanonical(w);
    }

    /// <summary>Reads one weapon family row and validates it.</summary>
    public static WeaponFamilyDef Parse(JsonElement e)
    {
        DefJson.Only(e, ["id", "scaling", "per_mille_per_point", "scaling_knees", "moveset", "landing_ticks"]);
        var id = DefJson.Str(e, "id");
        var f = new WeaponFamilyDef(id, Attribute(DefJson.Str(e, "scaling")), DefJson.Int(e, "per_mille_per_point"))
        {
            Knees = StatRulesDef.KneesOf(e, "scaling_knees"),
            Moveset = e.TryGetProperty("moveset", out var m) ? MovesetDef.Parse(id, m) : null,
            Landing = e.TryGetProperty("landing_ticks", out var l) ? SwordLanding.Parse(id, l) : null,
        };
        // Runs after the moveset and landing delay are parsed, so the both-present check sees them
        // together.
        f.Validate();
        return f;
    }

    /// <summary>
    /// Structural checks only: the id, the per-point rate, the knees, and that a family does not
    /// carry both a landing delay and a moveset.
    /// </summary>
    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new FormatException("weapon family id '" + Id + "' is not <pack>:<name>");
        // At 1000 each attribute point adds one whole base hit, so a family can never do more than
        // double per point.
        if (PerMillePerPoint is < 0 or > 1000) throw new FormatException(Id + ": per_mille_per_point must be 0 to 1000");
        StatRulesDef.CheckKnees(Knees, 1000, Id + ": scaling_knees");
        if (Landing is not null && Moveset is not null)
            throw new FormatException(Id + ": landing_ticks are the sword's; a moveset's moves land after their wind_up_ticks");
    }

    private static CoreAttribute Attribute(string name) => name switch
    {
        "might" => CoreAttribute.Might,
        "finesse" => CoreAttribute.Finesse,
        "lore" => CoreAttribute.Lore,
        "vigour" => CoreAttribute.Vigour,
        _ => throw new FormatException("weapon family: unknown scaling attribute '" + name + "' (might, finesse, lore, vigour)"),
    };
}
