using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A rod's TensionPips and its content id.</summary>
public sealed record FishRodDef(string Id, int TensionPips) : IDef
{
    public const string TypeName = "fish_rod";
    /// <summary>
    /// Computed once from Id at construction; a with-expression copies it, so a copy given a new Id
    /// keeps the old hash.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);
    public void WriteCanonical(SimWriter w)
    {
        // Field order is part of the canonical form: Id, then TensionPips. Reordering changes the
        // written output.
        w.WriteString(Id);
        w.WriteInt32(TensionPips);
    }

    /// <exception cref="FormatException">The element carries other fields, the id
    /// is not &lt;pack&gt;:&lt;name&gt;, or tension_pips lies outside 3 to 8.</exception>
    public static FishRodDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "tension_pips");
        var r = new FishRodDef(DefJson.Str(e, "id"), DefJson.Int(e, "tension_pips"));
        if (!ContentId.IsValid(r.Id)) throw new FormatException($"fish rod '{r.Id}' is not <pack>:<name>");
        // Both bounds are inclusive, so 3 and 8 pass.
        if (r.TensionPips is < 3 or > 8)
            throw new FormatException($"fish rod {r.Id}: tension_pips is 3 to 8");
        return r;
    }
}

/// <summary>Where one fisher sits. Mid-attempt context lives beside a reel.</summary>
public readonly record struct FishingState(FishPhase Phase, int Spot, uint Fish,
                                           FishSetup Setup, int Attempt, long AttemptMs, ReelState Reel)
{
    /// <summary>
    /// Not in the positional constructor, so it stays default unless set by initializer or with.
    /// </summary>
    public FishFind Treasure { get; init; }
}

/// <summary>A catch came up: what the sea took, at what size.</summary>
public sealed record FishCaughtEvent(int Player, EntityId Entity, int Spot, uint Fish,
                                     int SizeCm, bool Perfect, int X, int Y)
    : SimEvent;

/// <summary>An attempt resolved: how it ended, at what grade, and when it was judged.</summary>
public sealed record FishResultEvent(int Player, EntityId Entity, FishOutcome Outcome, ReelGrade Grade,
                                     int Progress, int Tension, long JudgedMs,
                                     uint Fish, int SizeCm = 0, bool Perfect = false,
                                     FishStop Stop = FishStop.None)
    : SimEvent
{
    /// <summary>
    /// Defaults unless set by initializer or with.
    /// </summary>
    public FishFind Find { get; init; }
}
