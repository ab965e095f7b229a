using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// What a level is worth on a character. A level is the power ruler, but what it buys when it
/// arrives is content: a real game gives attributes a point for every level and talents a point
/// every third, the first long before that. So the rule is held as data, one per game, and the
/// level-up routine asks it.
/// </summary>
///
/// <remarks>
/// The tiers are the shape of the talent tree: a tier reads the learnable points the character
/// has put into the tree, so the tree asks for a level and a depth, never for skill.
/// </remarks>
public sealed record TalentRulesDef(string Id,
    int FirstPointLevel, int AttributePointsPerLevel, int AttributeMilestoneEvery,
    int AttributePointsAtMilestone, int TalentPointsPerLevel,
    IReadOnlyList<int> TierLevels, IReadOnlyList<int> TierPoints,
    int BuildSwitchTicks, int RefundFeePerPoint) : IDef
{
    /// <summary>Nothing earned, nothing costed. The rules for a world with no talent trees.</summary>
    public static readonly TalentRulesDef None = new("base:none",
        int.MaxValue, 0, 1, 0, 0, [], [], 0, 0);

    /// <summary>The content type name, <c>talent_rules</c>.</summary>
    public const string TypeName = "talent_rules";

    /// <summary>The engine floor: with no rule, the base rules.</summary>
    public const string Base = "base:talents";

    /// <summary>
    /// The hash is taken from Id once, when the record is built.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>The attribute points the levels through <paramref name="level"/> have earned.</summary>
    public int AttributePointsAt(int level)
    {
        var points = 0;
        // Levels below FirstPointLevel earn nothing. With FirstPointLevel 2, one point a level and
        // two every third level, level 6 earns 1+2+1+1+2 = 7. The positive check keeps the modulo
        // off zero for a record that has not been through Validate.
        for (int lvl = FirstPointLevel; lvl <= level; lvl++)
            points += AttributeMilestoneEvery > 0 && lvl % AttributeMilestoneEvery == 0
                ? AttributePointsAtMilestone : AttributePointsPerLevel;
        return points;
    }

    /// <summary>
    /// The talent points the levels through <paramref name="level"/> have earned, placed or not:
    /// a character placed before a change keeps the points, and may be told off for them after,
    /// which is how open points are found.
    /// </summary>
    public int TalentPointsAt(int level) =>
        level < FirstPointLevel ? 0 : (level - FirstPointLevel + 1) * TalentPointsPerLevel;

    public void WriteCanonical(SimWriter w)
    {
        // The field order and the count written before each list make up the canonical form, so
        // reordering fields or dropping a count changes the bytes for every def. Hash is not
        // written because it follows from Id.
        w.WriteString(Id);
        w.WriteInt32(FirstPointLevel);
        w.WriteInt32(AttributePointsPerLevel);
        w.WriteInt32(AttributeMilestoneEvery);
        w.WriteInt32(AttributePointsAtMilestone);
        w.WriteInt32(TalentPointsPerLevel);
        w.WriteInt32(TierLevels.Count);
        foreach (int v in TierLevels) w.WriteInt32(v);
        w.WriteInt32(TierPoints.Count);
        foreach (int v in TierPoints) w.WriteInt32(v);
        w.WriteInt32(BuildSwitchTicks);
        w.WriteInt32(RefundFeePerPoint);
    }

    public static TalentRulesDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "first_point_level", "attribute_points_per_level",
            "attribute_milestone_every", "attribute_points_at_milestone",
            "talent_points_per_level", "tier_levels", "tier_points",
            "build_switch_ticks", "refund_fee_per_point");
        var def = new TalentRulesDef(DefJson.Str(e, "id"), DefJson.Int(e, "first_point_level"),
            DefJson.Int(e, "attribute_points_per_level"), DefJson.Int(e, "attribute_milestone_every"),
            DefJson.Int(e, "attribute_points_at_milestone"), DefJson.Int(e, "talent_points_per_level"),
            Ints(e, "tier_levels"), Ints(e, "tier_points"),
            DefJson.Int(e, "build_switch_ticks"), DefJson.Int(e, "refund_fee_per_point"));
        // Every def that Parse returns has passed Validate.
        def.Validate();
        return def;
    }

    /// <summary>A list of integers, as the strict int64 fields give them up.</summary>
    internal static List<int> Ints(JsonElement e, string key)
    {
        var list = new List<int>();
        // An entry outside 0 to int.MaxValue becomes -1 rather than being truncated, so Validate
        // rejects it as a negative gate.
        foreach (long v in DefJson.Longs(e, key)) list.Add(v is >= 0 and <= int.MaxValue ? (int)v : -1);
        return list;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new FormatException($"talent rules id '{Id}' is not <pack>:<name>");
        if (FirstPointLevel < 1) throw new FormatException($"talent rules {Id}: first_point_level is at least 1");
        if (AttributePointsPerLevel is < 0 or > 10 || AttributePointsAtMilestone is < 0 or > 10
            || TalentPointsPerLevel is < 0 or > 10)
            throw new FormatException($"talent rules {Id}: points per level are 0 to 10");
        if (AttributeMilestoneEvery < 1) throw new FormatException($"talent rules {Id}: attribute_milestone_every is at least 1");
        // Equal counts let tier i be read as the pair TierLevels[i] and TierPoints[i].
        if (TierLevels.Count < 1 || TierLevels.Count > 6 || TierPoints.Count != TierLevels.Count)
            throw new FormatException($"talent rules {Id}: 1 to 6 tiers, a level and a points gate each");
        for (int i = 0; i < TierLevels.Count; i++)
        {
            if (TierLevels[i] < 1 || TierPoints[i] < 0)
                throw new FormatException($"talent rules {Id}: tier {i + 1}'s gates must be positive");
            // Level gates may repeat from tier to tier, but points gates must strictly rise, so no
            // two tiers share a points gate.
            if (i > 0 && (TierLevels[i] < TierLevels[i - 1] || TierPoints[i] <= TierPoints[i - 1]))
                throw new FormatException($"talent rules {Id}: tier gates must rise tier by tier");
        }
        // This runs after the count check, so index 0 always exists.
        if (TierPoints[0] != 0) throw new FormatException($"talent rules {Id}: tier I needs no points in the tree");
        if (BuildSwitchTicks < 0) throw new FormatException($"talent rules {Id}: build_switch_ticks is not negative");
        if (RefundFeePerPoint < 0) throw new FormatException($"talent rules {Id}: refund_fee_per_point is not negative");
    }
}
