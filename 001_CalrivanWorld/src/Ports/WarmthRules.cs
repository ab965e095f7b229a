using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Warmth: sitting at a fire warms you BACK UP to your max. One rule for the server host's
/// state and the client's prediction - change the shape here, both follow.
///
/// The full restore is dealt in whole steps, one every <see cref="StepTicks"/> ticks, and the
/// steps of a full run sum to the max EXACTLY.
/// </summary>
public static class WarmthRules
{
    public const int RadiusMm = 5000;                                       // how close counts as warmed

    public const int FullTicks = 500;                                       // 0 up to max takes this many ticks

    public const int StepTicks = 10;                                        // one step's worth, every tenth tick

    /// <summary>
    /// 500 / 10 gives 50 steps.
    /// </summary>
    public const int Steps = FullTicks / StepTicks;                         // the steps a FULL restore takes - LANDING exactly on full

    /// <summary>The hp one step restores, on a given tick - a whole number, dealt from a
    /// RUNNING REMAINDER, so the steps sum to <paramref name="maxHp"/> EXACTLY: each step gives
    /// its floor share plus a whole one while the running division remainder carries.</summary>
    public static int StepHeal(int maxHp, long tick)
    {
        // k is the step's place in a run of 50, cycling with the tick. Ticks 0 to 9 share step 0,
        // and tick 500 starts a new run at step 0.
        int k = (int)(tick / StepTicks % Steps);
        // Differences of floors telescope, so the 50 steps sum to exactly maxHp. With maxHp 75 the
        // steps alternate 1, 2, 1, 2... and total 75.
        return maxHp * (k + 1) / Steps - maxHp * k / Steps;
    }
}

/// <summary>
/// A fire - a place a player warms at. A DEFINITION, so each fire the packs ship is named by
/// its own id.
/// </summary>
public sealed record FireDef(string Id) : IDef
{
    /// <summary>The DEF type the server host's catalogue keys fires by.</summary>
    public const string TypeName = "fire";

    /// <summary>A definition's stable identity hash, taken from its id.</summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>Parses a definition from authored or decoded data (a JSON element).</summary>
    public static FireDef Parse(System.Text.Json.JsonElement e)
    {
        DefJson.Only(e, "id");
        var d = new FireDef(DefJson.Str(e, "id"));
        // The id is checked after construction, so a malformed id throws FormatException and no
        // FireDef is returned.
        if (!ContentId.IsValid(d.Id)) throw new System.FormatException($"fire id '{d.Id}' is not <pack>:<name>");
        return d;
    }

    /// <summary>Writes the canonical form of this definition (what the store hashes and the
    /// cache keys by).</summary>
    public void WriteCanonical(SimWriter w) => w.WriteString(Id);
}

/// <summary>
/// A player warmed at a fire: the core restores one step and says how much - the EXACT
/// arithmetic lives there, never recomputed on either side.
/// </summary>
public readonly record struct WarmthHealMessage(int Amount);
