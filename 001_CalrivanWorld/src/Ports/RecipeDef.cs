/*
 * Parses, checks and serialises one recipe definition. Parse reads a JSON element, turns the kind,
 * work and role strings into enums, and fills any missing tuning or batch length with 0. It then
 * calls Validate before returning, so a parsed recipe has always passed validation. Validate
 * checks the ranges shared by both kinds, then the inputs through ValidateInputs, then the rules
 * for work or batch. WriteCanonical writes every field in a fixed order, and the four hashes are
 * computed from the names when the record is constructed.
 */
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A recipe (crafting.md section 3). A work recipe carries the quality loop's own
/// tunings, a batch recipe carries just the batch length.
/// </summary>
public sealed record RecipeDef(
    string Id,
    string Skill,
    int Level,
    CraftKind Kind,
    string Station,
    WorkKind Work,
    int Xp,
    IReadOnlyList<RecipeInput> Inputs,
    string Output,
    int OutputCount) : IDef
{
    public const string TypeName = "recipe";

    // Work tunings, carried only when the kind is Work.
    public int Target { get; init; }
    public int Temper { get; init; }
    public int Patience { get; init; }
    public int FineAt { get; init; }
    public int MasterworkAt { get; init; }

    /// <summary>Five condition weights, Even first (crafting-math section 3).</summary>
    public IReadOnlyList<int> Conditions { get; init; } = Array.Empty<int>();

    // Batch length, carried only when the kind is Batch.
    public int BatchMs { get; init; }

    public uint Hash { get; } = ContentId.Hash(Id);
    public uint SkillHash { get; } = ContentId.Hash(Skill);
    public uint StationHash { get; } = ContentId.Hash(Station);
    public uint OutputHash { get; } = ContentId.Hash(Output);

    /// <summary>
    /// Converts the batch length through PlayerActions.TicksOfMs; for a work recipe BatchMs is 0,
    /// so this is whatever that conversion gives for 0.
    /// </summary>
    public int BatchTicks => PlayerActions.TicksOfMs(BatchMs);

    /// <summary>The property input, -1 when none (crafting.md section 3).</summary>
    public int PropertySlot
    {
        get
        {
            // Returns the first input whose role is Property. ValidateInputs allows at most one
            // such input, so on a validated recipe the first is the only one.
            for (int i = 0; i < Inputs.Count; i++)
                if (Inputs[i].Role == InputRole.Property) return i;
            return -1;
        }
    }

    /// <summary>crafting-math section 3: the band a finished quality falls in.</summary>
    public FinishBand BandOf(int finish) =>
        finish >= MasterworkAt ? FinishBand.Masterwork :
        finish >= FineAt ? FinishBand.Fine :
        FinishBand.Plain;

    /// <summary>
    /// Both kinds write every tuning, so a batch writes zeros for Target through MasterworkAt and a
    /// count of 0 conditions. Each list is preceded by its count so a reader knows how many entries
    /// follow. Reordering these writes changes the canonical bytes.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteString(Skill);
        w.WriteInt32(Level);
        w.WriteByte((byte)Kind);
        w.WriteString(Station);
        w.WriteByte((byte)Work);
        w.WriteInt32(Xp);
        w.WriteInt32(Inputs.Count);
        foreach (var input in Inputs)
        {
            w.WriteString(input.ItemId);
            w.WriteInt32(input.Count);
            w.WriteByte((byte)input.Role);
        }
        w.WriteString(Output);
        w.WriteInt32(OutputCount);
        w.WriteInt32(Target);
        w.WriteInt32(Temper);
        w.WriteInt32(Patience);
        w.WriteInt32(FineAt);
        w.WriteInt32(MasterworkAt);
        w.WriteInt32(Conditions.Count);
        foreach (var weight in Conditions) w.WriteInt32(weight);
        w.WriteInt32(BatchMs);
    }

    /// <summary>
    /// An absent key gives 0 rather than an error. For a batch that 0 is exactly what Validate
    /// demands of Target. For a work recipe a missing target or temper reaches Validate as 0 and is
    /// rejected there as below 1.
    /// </summary>
    static int Tuning(JsonElement e, string key) =>
        e.TryGetProperty(key, out _) ? DefJson.Int(e, key) : 0;

    public static RecipeDef Parse(JsonElement e)
    {
        // Names every key a recipe may carry, with the tunings of both kinds in one list.
        DefJson.Only(e, "id", "skill", "level", "kind", "station", "work", "xp", "inputs",
            "output", "count", "target", "temper", "patience", "fine_at", "masterwork_at",
            "conditions", "batch_ms");
        string id = DefJson.Str(e, "id");
        var kind = DefJson.Str(e, "kind") switch
        {
            "work" => CraftKind.Work,
            "batch" => CraftKind.Batch,
            var other => throw new FormatException($"recipe {id}: kind '{other}' (work, batch)"),
        };
        var work = DefJson.Str(e, "work") switch
        {
            "craft" => WorkKind.Craft,
            "cook" => WorkKind.Cook,
            var other => throw new FormatException($"recipe {id}: work '{other}' (craft, cook)"),
        };
        if (!e.TryGetProperty("inputs", out var inputs) || inputs.ValueKind != JsonValueKind.Array)
            throw new FormatException($"recipe {id}: inputs must be an array");
        var parsed = new List<RecipeInput>();
        foreach (var line in inputs.EnumerateArray())
        {
            DefJson.Only(line, "item", "count", "role");
            string item = DefJson.Str(line, "item");
            // An input line without a role is treated as a base input.
            var role = (line.TryGetProperty("role", out _) ? DefJson.Str(line, "role") : "base") switch
            {
                "base" => InputRole.Base,
                "part" => InputRole.Part,
                "property" => InputRole.Property,
                var other => throw new FormatException($"recipe {id}: input role '{other}' (base, part, property)"),
            };
            // The item's hash is stored next to its name, and ValidateInputs compares these hashes
            // to find duplicate items. A missing count is passed to DefJson.Int with 1 as its
            // default.
            parsed.Add(new RecipeInput(ContentId.Hash(item), item, DefJson.Int(line, "count", 1), role));
        }
        var weights = new List<int>();
        if (e.TryGetProperty("conditions", out _))
            foreach (long weight in DefJson.Longs(e, "conditions"))
                weights.Add(weight is < 0 or > 1000 ? -1 : (int)weight);
        var recipe = new RecipeDef(
            Id: id,
            Skill: DefJson.Str(e, "skill"),
            Level: DefJson.Int(e, "level"),
            Kind: kind,
            Station: DefJson.Str(e, "station"),
            Work: work,
            Xp: DefJson.Int(e, "xp"),
            Inputs: parsed,
            Output: DefJson.Str(e, "output"),
            OutputCount: DefJson.Int(e, "count", 1))
        {
            Target = Tuning(e, "target"),
            Temper = Tuning(e, "temper"),
            Patience = Tuning(e, "patience"),
            FineAt = Tuning(e, "fine_at"),
            MasterworkAt = Tuning(e, "masterwork_at"),
            Conditions = weights,
            BatchMs = Tuning(e, "batch_ms"),
        };
        // Parse validates before returning, so a caller never receives an unchecked recipe from
        // it.
        recipe.Validate();
        return recipe;
    }

    /// <summary>The rejections crafting-math section 3 and 6 spell out.</summary>
    public void Validate()
    {
        foreach (string named in new[] { Id, Skill, Station, Output })
            if (!ContentId.IsValid(named))
                throw new FormatException($"recipe {Id}: '{named}' is not <pack>:<name>");
        if (Level is < 1 or > 30)
            throw new FormatException($"recipe {Id}: level is 1 to 30");
        if (Xp is < 1 or > 10_000)
            throw new FormatException($"recipe {Id}: xp is 1 to 10000");
        if (OutputCount is < 1 or > 50)
            throw new FormatException($"recipe {Id}: count is 1 to 50");

        ValidateInputs();

        // A batch returns early, so Temper, Patience, FineAt and MasterworkAt are not
        // range-checked for it. Only Target and the condition list must be empty.
        if (Kind == CraftKind.Batch)
        {
            if (BatchMs is < 1_000 or > 60_000)
                throw new FormatException($"recipe {Id}: batch_ms is 1000 to 60000");
            if (Target != 0 || Conditions.Count != 0)
                throw new FormatException($"recipe {Id}: a batch has no target or conditions");
            return;
        }
        if (Target is < 1 or > 10_000 || Temper is < 1 or > 10_000 || Patience is < 0 or > 10_000)
            throw new FormatException($"recipe {Id}: target and temper 1 to 10000, patience 0 to 10000");
        // Worked example of the bands: with fine_at 40 and masterwork_at 70, BandOf gives Plain
        // for 39, Fine for 40 through 69, and Masterwork for 70.
        if (FineAt < 1 || MasterworkAt <= FineAt)
            throw new FormatException($"recipe {Id}: 0 < fine_at < masterwork_at");
        if (Conditions.Count != 5)
            throw new FormatException($"recipe {Id}: conditions lists 5 weights");
        // No weight is negative and the sum must be exactly 1000, so no single weight can pass
        // above 1000 and the upper bound needs no check of its own. For example, 600, 100, 100,
        // 100, 100 passes, while 0, 250, 250, 250, 250 fails because Even is 0.
        int sum = 0;
        foreach (int weight in Conditions)
        {
            if (weight < 0) throw new FormatException($"recipe {Id}: condition weights are 0 to 1000");
            sum += weight;
        }
        // crafting-math section 3: Even, the first weight, cannot be bought away.
        if (sum != 1000 || Conditions[0] == 0)
            throw new FormatException($"recipe {Id}: condition weights sum to 1000 with Even above 0");
    }

    // An input names its own count (crafting.md section 3). A recipe takes one
    // to four inputs, a property input at most, and lists each item once.
    void ValidateInputs()
    {
        if (Inputs.Count is < 1 or > 4)
            throw new FormatException($"recipe {Id}: 1 to 4 inputs");
        int properties = 0;
        for (int i = 0; i < Inputs.Count; i++)
        {
            var input = Inputs[i];
            if (!ContentId.IsValid(input.ItemId))
                throw new FormatException($"recipe {Id}: input '{input.ItemId}' is not <pack>:<name>");
            if (input.Count is < 1 or > 50)
                throw new FormatException($"recipe {Id}: {input.ItemId} count is 1 to 50");
            // Each input is compared with the earlier ones by item hash. With at most four inputs,
            // this pairwise scan is at most six comparisons.
            for (int j = 0; j < i; j++)
                if (Inputs[j].Item == input.Item)
                    throw new FormatException($"recipe {Id}: {input.ItemId} listed twice");
            if (input.Role == InputRole.Property) properties++;
        }
        if (properties > 1) throw new FormatException($"recipe {Id}: one property input at most (crafting.md section 3)");
    }
}
