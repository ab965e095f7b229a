using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>The player body's named pools and attribute coupling, as shipped content:
/// ordinary order-preserving tables, so a pack owns the shape of its own pools.</summary>
/// <param name="Id">"&lt;pack&gt;:&lt;name&gt;", its own address space like everything else</param>
/// <param name="HealthByLevel">max health; index is level - 1, so 50 entries</param>
/// <param name="StaminaByLevel">stamina pool max; index is level - 1, so 50 entries</param>
/// <param name="XpToNext">XP required to level up, so 49 entries</param>
/// <param name="StaminaPerSecond">stamina regained per second, never below 1</param>
/// <param name="HealthPerVigour">flat health granted per point of vigour when no knees are given</param>
/// <param name="StaminaPerFinesse">stamina granted per point of finesse</param>
/// <param name="StaminaPerSecondPerFinesse">stamina regeneration granted per point of finesse</param>
/// <param name="FocusCapBase">focus cap before lore</param>
/// <param name="FocusPerLore">focus granted per point of lore</param>
/// <param name="PoiseByWeightClass">light, medium, heavy: how many hits a body shrugs</param>
/// <param name="MediumFromWeight">a body's weight at or above this is medium</param>
/// <param name="HeavyFromWeight">At or above this it is heavy</param>
public sealed record StatRulesDef(string Id, IReadOnlyList<int> HealthByLevel, IReadOnlyList<int> StaminaByLevel, IReadOnlyList<int> XpToNext, int StaminaPerSecond, int HealthPerVigour, int StaminaPerFinesse, int StaminaPerSecondPerFinesse, int FocusCapBase, int FocusPerLore, IReadOnlyList<int> PoiseByWeightClass, int MediumFromWeight, int HeavyFromWeight) : IDef
{
    public const string TypeName = "stat_rules";

    /// <summary>The role a pack answers to give the player body its own rules,
    /// overriding the flat default.</summary>
    public const string Player = "base:player";

    /// <summary>
    /// Computed once from Id when the record is built; a with-expression that changes Id copies
    /// this backing field, so the hash stays that of the old Id.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>Kill xp a whole body is worth at each level, 50 entries when present.
    /// Empty means kills pay nothing.</summary>
    public IReadOnlyList<int> KillXpByLevel { get; init; } = [];

    /// <summary>Per-level scale a body's own values play at, relative to its native level's entry.
    /// Empty means no scaling at all.</summary>
    public IReadOnlyList<int> MonsterScaleByLevel { get; init; } = [];

    /// <summary>Xp fraction per mille by how far BELOW the player a source's level is;
    /// past the table's end it pays nothing.</summary>
    public IReadOnlyList<int> XpLevelsBelowPerMille { get; init; } = [];

    /// <summary>Xp fraction per mille by how far at or ABOVE the player a source's level is;
    /// the last entry covers every wider gap, and an empty table pays 1000.</summary>
    public IReadOnlyList<int> XpLevelsAbovePerMille { get; init; } = [];

    /// <summary>Whole-kill fraction per mille by species rank, for species that declare none.</summary>
    public IReadOnlyList<int> KillXpPerMilleByRank { get; init; } = [];

    /// <summary>How many whole kills at the floor's level clearing a floor is worth.</summary>
    public int FloorClearKills { get; init; } = 0;

    /// <summary>How many whole kills at the boss's level clearing a boss is worth.</summary>
    public int BossClearKills { get; init; } = 0;

    /// <summary>Share per mille of a dungeon kill's fraction that is paid.</summary>
    public int DungeonKillPerMille { get; init; } = 1000;

    /// <summary>Flattened [upto, rate] pairs: the health per point of vigour
    /// up to upto inclusive, then the next upto's rate.</summary>
    public IReadOnlyList<int> VigourKnees { get; init; } = [];

    /// <summary>Health granted by <paramref name="vigour"/>: the knees when there are any,
    /// or else max(0, vigour) * health_per_vigour.</summary>
    /// <param name="vigour"></param>
    public long VigourHealth(int vigour) =>
        VigourKnees.Count == 0
            ? (long)IntMath.Max(0, vigour) * HealthPerVigour
            : StatMath.Knee(vigour, VigourKnees);

    /// <summary>Kills an hour of idling in the wild is worth.</summary>
    public int WildKillsPerHour { get; init; } = 0;

    /// <summary>How a wild body scales with the number of players set on it.</summary>
    public PartyScale[] WildGroup { get; init; } = [];

    /// <summary>The scale a wild body takes when set on by <paramref name="size"/> players.</summary>
    /// <param name="size"></param>
    public PartyScale WildGroupFor(int size) => PartyScale.For(WildGroup, size);

    /// <summary>The highest level a player reaches, 1 to 50.</summary>
    public int LevelCap { get; init; } = 50;

    /// <summary>xp to the level after level. Past <see cref="LevelCap"/> levels stop, as
    /// does anything below level 1.</summary>
    public int XpToNextAt(int level) => level >= 1 && level < LevelCap ? XpToNext[level - 1] : 0;

    /// <summary>Kill xp a whole body at <paramref name="level"/> is worth. Clamps
    /// to 1..50, the table's own range.</summary>
    public int KillXpAt(int level) =>
        KillXpByLevel.Count == 0 ? 0 : KillXpByLevel[IntMath.Clamp(level, 1, 50) - 1];

    /// <summary>The multiplier per mille a body's own values play at a level its kind was not made for.
    /// 1000 at its own native level and with no table here.</summary>
    /// <param name="native"></param>
    /// <param name="level"></param>
    public int MonsterScaleAt(int native, int level) =>
        MonsterScaleByLevel.Count == 0 || native == level ? 1000
        : (int)((long)MonsterScaleByLevel[IntMath.Clamp(level, 1, 50) - 1] * 1000 / MonsterScaleByLevel[IntMath.Clamp(native, 1, 50) - 1]);

    /// <summary>Per-mille for a source's level against the player's: sources at or above
    /// pay the above table, sources below pay the below table.</summary>
    public int LevelGapPerMille(int player, int source)
    {
        // Gap is source minus player, so a source one level below reads XpLevelsBelowPerMille[1]
        // and index 0 of that table is never read. Example: player 10, source 13, above table of
        // two entries: gap 3 is clamped to the last entry, index 1.
        int gap = source - player;
        return gap >= 0 ? XpLevelsAbovePerMille.Count == 0 ? 1000
            : XpLevelsAbovePerMille[IntMath.Min(gap, XpLevelsAbovePerMille.Count - 1)]
            : -gap < XpLevelsBelowPerMille.Count ? XpLevelsBelowPerMille[-gap] : 0;
    }

    /// <summary>What one whole body of <paramref name="species"/> is worth: its own
    /// declaration where it makes one, else its rank's fraction, else zero.</summary>
    public int KillPerMille(MonsterSpeciesDef species) =>
        species.XpPerMille > 0 ? species.XpPerMille
        : (byte)species.Rank < KillXpPerMilleByRank.Count
            ? KillXpPerMilleByRank[(int)(byte)species.Rank] : 0;

    /// <summary>The xp a message pays a player at <paramref name="playerLevel"/>. Floor and boss
    /// clears pay <see cref="FloorClearKills"/> and <see cref="BossClearKills"/> whole kills,
    /// dungeon kills pay <see cref="DungeonKillPerMille"/> of their fraction, all through the level gap.
    /// </summary>
    /// <param name="playerLevel"></param>
    /// <param name="m"></param>
    public int EarnedXp(int playerLevel, in XpEarnedMessage m)
    {
        // Unlisted sources pay their own per mille unscaled.
        long amount = m.Source switch
        {
            XpSource.FloorClear => (long)FloorClearKills * m.PerMille,
            XpSource.BossClear => (long)BossClearKills * m.PerMille,
            XpSource.DungeonKill => (long)m.PerMille * DungeonKillPerMille / 1000,
            _ => m.PerMille,
        };
        // Each division truncates in turn, and the multiplications run in long because amount is
        // long. Example: kill xp 200, amount 500, gap 800 gives 200 * 500 / 1000 = 100, then 100 *
        // 800 / 1000 = 80. A floor clear worth 3 kills at per mille 1000 gives amount 3000, so 600
        // before the gap.
        long kill = KillXpAt(m.Level) * amount / 1000 * LevelGapPerMille(playerLevel, m.Level) / 1000;
        // Only the upper end is clamped, since kill xp can reach 1000000 and the gap can reach
        // 10000 per mille.
        return (int)IntMath.Min(kill, int.MaxValue);
    }

    /// <summary>What idling at a level pays in an hour: kills per hour times the level's kill xp.
    /// 0 while the rules carry no kills.</summary>
    public int WildXpPerHour(int level) => WildKillsPerHour * KillXpAt(level);

    /// <summary>
    /// Heavy is tested first, and Validate keeps medium below heavy. Example: medium 10, heavy 20
    /// makes weight 15 medium and weight 20 heavy.
    /// </summary>
    public WeightClass ClassOf(int weight) => weight >= HeavyFromWeight ? WeightClass.Heavy : weight >= MediumFromWeight ? WeightClass.Medium : WeightClass.Light;

    /// <summary>Writes every value in a fixed order.</summary>
    public void WriteCanonical(SimWriter w)
    {
        // This order is the written format and is not the property declaration order. Moving or
        // inserting a field changes the bytes for every rule set.
        w.WriteString(Id);
        Ints(w, HealthByLevel);
        Ints(w, StaminaByLevel);
        Ints(w, XpToNext);
        w.WriteInt32(StaminaPerSecond);
        w.WriteInt32(HealthPerVigour);
        w.WriteInt32(StaminaPerFinesse);
        w.WriteInt32(StaminaPerSecondPerFinesse);
        w.WriteInt32(FocusCapBase);
        w.WriteInt32(FocusPerLore);
        Ints(w, PoiseByWeightClass);
        w.WriteInt32(MediumFromWeight);
        w.WriteInt32(HeavyFromWeight);
        Ints(w, KillXpByLevel);
        Ints(w, MonsterScaleByLevel);
        Ints(w, XpLevelsBelowPerMille);
        Ints(w, XpLevelsAbovePerMille);
        Ints(w, KillXpPerMilleByRank);
        w.WriteInt32(FloorClearKills);
        w.WriteInt32(BossClearKills);
        w.WriteInt32(WildKillsPerHour);
        Ints(w, VigourKnees);
        w.WriteInt32(DungeonKillPerMille);
        // The row count goes first so a reader knows how many pairs follow. Only health and damage
        // are written; Validate holds trash_extra at 0.
        w.WriteInt32(WildGroup.Length);
        foreach (PartyScale scale in WildGroup)
        {
            w.WriteInt32(scale.HealthPerMille);
            w.WriteInt32(scale.DamagePerMille);
        }
        // LevelCap goes last, after the wild group rows.
        w.WriteInt32(LevelCap);
    }

    /// <summary>Reads the rules from their JSON row and validates them.</summary>
    public static StatRulesDef Parse(JsonElement e)
    {
        // These are the keys a row may carry, so a field added to the record needs its key here as
        // well.
        DefJson.Only(e, new[]
        {
            "id", "health_by_level", "stamina_by_level", "xp_to_next", "stamina_per_second", "health_per_vigour",
            "stamina_per_finesse", "stamina_per_second_per_finesse", "focus_cap_base", "focus_per_lore",
            "poise_by_weight_class", "medium_from_weight", "heavy_from_weight", "kill_xp_by_level",
            "monster_scale_by_level", "xp_levels_below_per_mille", "xp_levels_above_per_mille",
            "kill_xp_per_mille_by_rank", "floor_clear_kills", "boss_clear_kills", "wild_kills_per_hour",
            "vigour_knees", "dungeon_kill_per_mille", "wild_group", "level_cap",
        });
        // The id is read first so that wild_group errors can name it.
        string id = DefJson.Str(e, "id");
        var rules = new StatRulesDef(
            id,
            Ints(e, "health_by_level"),
            Ints(e, "stamina_by_level"),
            Ints(e, "xp_to_next"),
            DefJson.Int(e, "stamina_per_second"),
            DefJson.Int(e, "health_per_vigour"),
            DefJson.Int(e, "stamina_per_finesse"),
            DefJson.Int(e, "stamina_per_second_per_finesse"),
            DefJson.Int(e, "focus_cap_base"),
            DefJson.Int(e, "focus_per_lore"),
            Ints(e, "poise_by_weight_class"),
            DefJson.Int(e, "medium_from_weight"),
            DefJson.Int(e, "heavy_from_weight"))
        {
            KillXpByLevel = Opt(e, "kill_xp_by_level"),
            MonsterScaleByLevel = Opt(e, "monster_scale_by_level"),
            XpLevelsBelowPerMille = Opt(e, "xp_levels_below_per_mille"),
            XpLevelsAbovePerMille = Opt(e, "xp_levels_above_per_mille"),
            KillXpPerMilleByRank = Opt(e, "kill_xp_per_mille_by_rank"),
            FloorClearKills = e.TryGetProperty("floor_clear_kills", out _) ? DefJson.Int(e, "floor_clear_kills") : 0,
            BossClearKills = e.TryGetProperty("boss_clear_kills", out _) ? DefJson.Int(e, "boss_clear_kills") : 0,
            WildKillsPerHour = e.TryGetProperty("wild_kills_per_hour", out _) ? DefJson.Int(e, "wild_kills_per_hour") : 0,
            VigourKnees = KneesOf(e, "vigour_knees"),
            DungeonKillPerMille = e.TryGetProperty("dungeon_kill_per_mille", out _) ? DefJson.Int(e, "dungeon_kill_per_mille") : 1000,
            LevelCap = e.TryGetProperty("level_cap", out _) ? DefJson.Int(e, "level_cap") : 50,
            WildGroup = e.TryGetProperty("wild_group", out JsonElement rows) ? PartyScale.ParseRows(id + ": wild_group", rows) : [],
        };
        // Only parsed rules pass through Validate here. Rules built directly are checked only if
        // Validate is called.
        rules.Validate();
        return rules;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new FormatException("stat rules id '" + Id + "' is not <pack>:<name>");
        Count(HealthByLevel, 50, "health_by_level", 1);
        Count(StaminaByLevel, 50, "stamina_by_level", 1);
        Count(XpToNext, 49, "xp_to_next", 1);
        Count(PoiseByWeightClass, 3, "poise_by_weight_class", 0);
        // Optional tables are checked only when present, because an empty table switches its
        // feature off.
        if (KillXpByLevel.Count > 0) Count(KillXpByLevel, 50, "kill_xp_by_level", 0);
        // The minimum of 1 matters because entries are divisors in MonsterScaleAt.
        if (MonsterScaleByLevel.Count > 0) Count(MonsterScaleByLevel, 50, "monster_scale_by_level", 1);
        // One entry per rank value, read by KillPerMille through the rank's byte value.
        if (KillXpPerMilleByRank.Count > 0) Count(KillXpPerMilleByRank, 4, "kill_xp_per_mille_by_rank", 0);
        CheckKnees(VigourKnees, 1000, Id + ": vigour_knees");
        Range(XpLevelsBelowPerMille, "xp_levels_below_per_mille");
        Range(XpLevelsAbovePerMille, "xp_levels_above_per_mille");
        // With these caps and kill xp at most 1000000, WildXpPerHour peaks at 1000 * 1000000,
        // which still fits an int.
        if (FloorClearKills is < 0 or > 1000 || BossClearKills is < 0 or > 1000 || WildKillsPerHour is < 0 or > 1000)
            throw new FormatException(Id + ": floor_clear_kills, boss_clear_kills and wild_kills_per_hour must be 0 to 1000");
        // Capping at 50 keeps XpToNextAt's index level - 1 within the 49 entries of xp_to_next.
        if (LevelCap < 1 || LevelCap > 50) throw new FormatException($"{Id}: level_cap must be 1 to 50");
        if (DungeonKillPerMille is < 0 or > 1000) throw new FormatException(Id + ": dungeon_kill_per_mille must be 0 to 1000");
        PartyScale.Validate(Id + ": wild_group", WildGroup);
        foreach (PartyScale row in WildGroup)
            if (row.TrashExtra != 0)
                throw new FormatException(Id + ": wild_group trash_extra must be 0 (no extra adds in the open world yet)");
        for (int i = 0; i < KillXpByLevel.Count; i++)
            if (KillXpByLevel[i] > 1000000)
                throw new FormatException($"{Id}: kill_xp_by_level[{i}] is above 1000000");
        for (int i = 0; i < MonsterScaleByLevel.Count; i++)
            if (MonsterScaleByLevel[i] > 1000000)
                throw new FormatException($"{Id}: monster_scale_by_level[{i}] is above 1000000");
        // Regeneration is never zero, so a drained pool always refills.
        if (StaminaPerSecond < 1) throw new FormatException(Id + ": stamina_per_second must be at least 1");
        if (HealthPerVigour < 0 || StaminaPerFinesse < 0 || StaminaPerSecondPerFinesse < 0 || FocusCapBase < 0 || FocusPerLore < 0)
            throw new FormatException(Id + ": per-attribute values must not be negative");
        // Heavy must sit strictly above medium, or ClassOf could never return medium.
        if (MediumFromWeight < 1 || HeavyFromWeight <= MediumFromWeight)
            throw new FormatException(Id + ": weight thresholds must satisfy 1 <= medium_from_weight < heavy_from_weight");
    }

    private static void Count(IReadOnlyList<int> values, int count, string field, int min)
    {
        // Required tables must match their length exactly, because lookups index them by level
        // without bounds checks.
        if (values.Count != count) throw new FormatException($"stat rules: {field} needs {count} values, has {values.Count}");
        for (int i = 0; i < values.Count; i++)
            if (values[i] < min)
                throw new FormatException($"stat rules: {field}[{i}] is {values[i]}, below {min}");
    }

    internal static int[] KneesOf(JsonElement e, string field)
    {
        // An absent field yields no knees, and VigourHealth then falls back to the flat per-point
        // rate.
        if (!e.TryGetProperty(field, out JsonElement array)) return [];
        if (array.ValueKind != JsonValueKind.Array) throw new FormatException(field + " must be an array of [upto, per point] pairs");
        var knees = new List<int>();
        foreach (JsonElement knee in array.EnumerateArray())
        {
            if (knee.ValueKind != JsonValueKind.Array || knee.GetArrayLength() != 2)
                throw new FormatException(field + ": each knee is [upto, per point]");
            foreach (JsonElement number in knee.EnumerateArray())
            {
                // TryGetInt32 rejects fractions and values outside int, so every stored knee is a
                // whole int.
                if (!number.TryGetInt32(out int value)) throw new FormatException(field + ": knees are integers");
                knees.Add(value);
            }
        }
        return knees.ToArray();
    }

    internal static void CheckKnees(IReadOnlyList<int> knees, int maxRate, string what)
    {
        // Starting from 0 forces the first upto to be at least 1.
        int previous = 0;
        // Stepping by pairs reads upto and rate together. KneesOf only ever produces complete
        // pairs. Example: [10, 5, 20, 2] passes, while [10, 5, 10, 2] fails because upto does not
        // rise.
        for (int i = 0; i + 1 < knees.Count; i += 2)
        {
            if (knees[i] <= previous || knees[i] > 1000) throw new FormatException(what + ": upto values must rise, 1 to 1000");
            if (knees[i + 1] < 0 || knees[i + 1] > maxRate) throw new FormatException($"{what}: rates must be 0 to {maxRate}");
            previous = knees[i];
        }
    }

    private static void Range(IReadOnlyList<int> values, string field)
    {
        // Entries are per mille up to 10000, which lets a gap pay up to ten times the base.
        if (values.Count > 50) throw new FormatException($"stat rules: {field} has more than 50 values");
        for (int i = 0; i < values.Count; i++)
            if (values[i] is < 0 or > 10000)
                throw new FormatException($"stat rules: {field}[{i}] must be 0 to 10000");
    }

    private static int[] Opt(JsonElement e, string field) =>
        e.TryGetProperty(field, out _) ? Ints(e, field) : [];

    private static int[] Ints(JsonElement e, string field)
    {
        // Values are read as longs and narrowed here so that an overflowing entry gets a
        // field-named error instead of wrapping.
        IReadOnlyList<long> values = DefJson.Longs(e, field);
        int[] result = new int[values.Count];
        for (int i = 0; i < result.Length; i++)
        {
            long value = values[i];
            if (value < int.MinValue || value > int.MaxValue) throw new FormatException($"stat rules: {field}[{i}] is out of range");
            result[i] = (int)value;
        }
        return result;
    }

    private static void Ints(SimWriter w, IReadOnlyList<int> values)
    {
        // A count prefix before each list lets an empty optional table be written as a single 0.
        w.WriteInt32(values.Count);
        for (int i = 0; i < values.Count; i++) w.WriteInt32(values[i]);
    }

    private static int[] Repeat(int value, int count)
    {
        int[] values = new int[count];
        Array.Fill(values, value);
        return values;
    }

    /// <summary>The flat default: the same pools at every level, one xp per level and no weight classes.</summary>
    public static readonly StatRulesDef Flat = new StatRulesDef("base:flat", Repeat(100, 50), Repeat(100, 50), Repeat(1, 49), 25, 0, 0, 0, 0, 0, Repeat(0, 3), int.MaxValue, int.MaxValue);
}
