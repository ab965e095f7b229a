using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// ---------- Craft -------------------------------------------------------

/// <summary>A craft comes off the queue: the station's journal and the
/// base's landing count.</summary>
public sealed record CraftedEvent(
    int Player, EntityId Entity, uint Recipe, uint Output, int Count,
    FinishBand Band) : SimEvent;

// ---------- Damage-type packing -----------------------------------------

/// <summary>A creature's <i>packed</i> response to the five types, two bits
/// each. Zero is Normal for all 5, so a record elides the row.</summary>
public readonly record struct DamageRow(ushort Bits)
{
    /// <summary>The whole row Normal, most of them.</summary>
    public static readonly DamageRow Normal = default;

    /// <summary>Type <paramref name="type"/>'s affinity.</summary>
    public DamageAffinity Of(DamageType type) =>
        (DamageAffinity)((Bits >> (2 * (int)type)) & 3);

    /// <summary>This row with <paramref name="type"/> set to
    /// <paramref name="a"/>.</summary>
    public DamageRow With(DamageType type, DamageAffinity a)
    {
        int shift = 2 * (int)type;
        // The old two-bit field is cleared before the new one is OR'd in, so a field going from
        // Resists to Weak can't end up holding both values' bits. For type 4 the shift is 8, so
        // the five fields fill bits 0 to 9.
        return new((ushort)((Bits & ~(3 << shift)) | ((int)a << shift)));
    }

    /// <summary>An asset's <c>damage_types</c>: a map of a type name to
    /// "weak" / "normal" / "resists" (DECISIONS \u00a745).</summary>
    public static DamageRow Parse(string owner, JsonElement e)
    {
        // A null or array is an error, not an all-Normal row.
        if (e.ValueKind != JsonValueKind.Object)
            throw new FormatException(owner + ": damage_types must be an object");
        // Types the asset doesn't list keep their zero bits, which means Normal.
        DamageRow row = Normal;
        foreach (JsonProperty prop in e.EnumerateObject())
        {
            DamageType t = DamageTypes.Parse(owner, prop.Name);
            // A number, null or other non-string value is rejected with the same message as an
            // unknown word.
            DamageAffinity a = prop.Value.ValueKind == JsonValueKind.String
                ? prop.Value.GetString() switch
                {
                    "weak" => DamageAffinity.Weak,
                    "normal" => DamageAffinity.Normal,
                    "resists" => DamageAffinity.Resists,
                    _ => throw new FormatException(owner + ": damage_types." + prop.Name
                        + " must be weak, normal or resists"),
                }
                : throw new FormatException(owner + ": damage_types." + prop.Name
                    + " must be weak, normal or resists");
            // If a key repeats, the later value overwrites the earlier one.
            row = row.With(t, a);
        }
        return row;
    }
}

/// <summary>The five damage types a hit can carry, in their packed order
/// (DECISIONS \u00a745).</summary>
public static class DamageTypes
{
    /// <summary>How many there are: five two-bit fields in a ushort.</summary>
    public const int Count = 5;

    /// <summary>The names, in packed order.</summary>
    public static readonly string[] Names = { "physical", "fire", "frost", "lightning", "rot" };

    /// <summary>The damage mantissa a type of this affinity scales to
    /// (DECISIONS \u00a745): a Weak type takes half again more, a Resists
    /// type two fifths less; Normal is the identity.</summary>
    public const int WeakPerMille = 1500, NormalPerMille = 1000,
        ResistsPerMille = 600;

    /// <summary>An affinity's per-mille.</summary>
    public static int PerMille(DamageAffinity a) => a switch
    {
        DamageAffinity.Weak => WeakPerMille,
        DamageAffinity.Resists => ResistsPerMille,
        _ => NormalPerMille,
    };

    /// <summary>A positive <paramref name="damage"/> scaled by a type of
    /// affinity <paramref name="a"/>, floored at one. Non-positive damage
    /// and a Normal affinity pass through unchanged.</summary>
    public static int Apply(int damage, DamageAffinity a) =>
        damage <= 0 || a == DamageAffinity.Normal ? damage
            : (int)IntMath.Max(1L, (long)damage * PerMille(a) / 1000);

    /// <summary>An asset's <c>damage_types</c> key is the type's name; an
    /// unknown one is an error, not an ignored row.</summary>
    public static DamageType Parse(string owner, string name)
    {
        // The index into Names is the packed field position, so reordering Names changes what
        // every stored row means. The match is exact and case-sensitive.
        for (int i = 0; i < Names.Length; i++)
            if (Names[i] == name) return (DamageType)i;
        throw new FormatException($"{owner}: unknown damage type '{name}' ({string.Join(", ", Names)})");
    }
}

// ---------- The day's light ---------------------------------------------

/// <summary>How much of each light the world has, in per mille; the three
/// parts sum to 1000.</summary>
/// <param name="Day">The full daylight share.</param>
/// <param name="Golden">The warm twilight share.</param>
/// <param name="Night">The dark share.</param>
public readonly record struct DayLight(int Day, int Golden, int Night);

/// <summary>The day the world runs (GAME_DESIGN \u00a77.1): a cycle of
/// science time, and <i>the same table</i> a host reads to draw it -- the
/// sim decides what the world is, the presentation only shows it.</summary>
/// <remarks>
/// Pure integer arithmetic over the one counter every cooker already
/// keeps: the <i>same</i> <c>stateMs</c> gives every host the
/// <i>same</i> light, and no stream is involved -- the daylight is a
/// property of the state and nothing consumes randomness.
/// </remarks>
public static class DayClock
{
    /// <summary>The day's length in science ms: twelve science minutes
    /// (spec \u00a76.2.1).</summary>
    public const int DefaultCycleMs = 720_000;

    /// <summary>Where in the day a run starts, in permille of the cycle
    /// (spec \u00a76.2.1): 32%, a little after the dawn.</summary>
    public const int DefaultStartPermille = 320;

    /// <summary>The ms a card's <c>start_time</c> permille is worth in
    /// this cycle (<c>FRAME_07.md</c> \u00a76.2.3). The same rule the
    /// run's own start takes, written once so no caller duplicates it.
    /// </summary>
    public static int OffsetMs(int cycleMs, int startPermille) =>
        (int)((long)cycleMs * startPermille / 1000);

    /// <summary>Every host's day, from a <i>science-time</i> instant: the
    /// start offset plus the state, modulo the cycle as a per mille.
    /// Floored, and non-negative whatever <paramref name="stateMs"/> says
    /// (the clock owes its callers no negative table index). A
    /// non-positive <paramref name="cycleMs"/> is the <i>always-day</i>
    /// cycle (spec \u00a76.2.3).</summary>
    public static int Permille(long stateMs, int cycleMs, int offsetMs)
    {
        // 320 falls inside the full-Day band from 300 to 700, so the always-day cycle draws plain
        // daylight.
        if (cycleMs <= 0) return DefaultStartPermille;
        // C#'s % keeps the sign of the dividend, so a negative instant leaves a negative remainder
        // here.
        long t = (stateMs + offsetMs) % cycleMs;
        // Shifting that remainder into range means, for example, stateMs -1 with offset 0 and
        // cycle 720000 gives 719999, which is permille 999.
        if (t < 0) t += cycleMs;
        // Because t is below cycleMs, the result is always 0 to 999. For example, the default
        // offset of 230400 at state 0 gives 320.
        return (int)(t * 1000 / cycleMs);
    }

    // ---------- The table (spec \u00a76.2.2) ------------------------------

    /// <summary>Where the night lifts: the dark starts to give way here...</summary>
    public const int DawnStart = 200;
    /// <summary>...the Golden channel peaks at the golden hour here...</summary>
    public const int DawnGolden = 250;
    /// <summary>...full Day from here...</summary>
    public const int DawnEnd = 300;
    /// <summary>Where the evening gathers: the day starts to fade...</summary>
    public const int DuskStart = 700;
    /// <summary>...the Golden channel, the second one, peaks...</summary>
    public const int DuskGolden = 750;
    /// <summary>...and the world is dark from here.</summary>
    public const int DuskEnd = 800;

    /// <summary>How much light at <paramref name="permille"/> of the day:
    /// Day 1000 between the twilights, Golden ramping up into the golden
    /// hour and away out the other side, Night 1000 outside the twilights
    /// (spec \u00a76.2.2). The returned parts sum to 1000.</summary>
    public static DayLight Light(int permille)
    {
        // The double modulo maps negative input into 0 to 999. For example, -1 becomes 999.
        int p = (permille % 1000 + 1000) % 1000;
        // The bands are half-open: 200 already starts dawn, and 800 is already night.
        if (p < DawnStart || p >= DuskEnd) return new(0, 0, 1000); // night
        if (p < DawnGolden)
        {
            // dawn up: the dark fades, the warm filter comes up behind
            int g = Ramp(p, DawnStart, DawnGolden);
            // At 225 this gives (0, 500, 500). Every branch builds its parts so they sum to 1000.
            return new(0, g, 1000 - g);
        }
        if (p < DawnEnd)
        {
            // the golden hour out: filter fading into full day
            int d = Ramp(p, DawnGolden, DawnEnd);
            // At 250, d is 0, so Golden is at its peak of 1000 and joins the dawn-up branch
            // without a step.
            return new(d, 1000 - d, 0);
        }
        if (p < DuskStart) return new(1000, 0, 0); // day
        if (p < DuskGolden)
        {
            // dusk gathers: day fades, the warm filter comes up
            int g = Ramp(p, DuskStart, DuskGolden);
            return new(1000 - g, g, 0);
        }
        // dusk: warm draining out into the dark
        int n = Ramp(p, DuskGolden, DuskEnd);
        // At 799 this gives (0, 20, 980), which runs on into the night branch at 800.
        return new(0, 1000 - n, n);
    }

    /// <summary>Whether <paramref name="permille"/> is in a twilight --
    /// the two golden hours the Golden channel peaks in.</summary>
    public static bool Twilight(int permille)
    {
        int p = (permille % 1000 + 1000) % 1000;
        // These ranges match Light's half-open breaks, so 300 is day and 800 is night.
        return p is (>= DawnStart and < DawnEnd)
            or (>= DuskStart and < DuskEnd);
    }

    /// <summary>Whether <paramref name="permille"/> is in the window street
    /// lamps light: from the middle of dusk to the middle of dawn.</summary>
    public static bool LightsOn(int permille)
    {
        int p = (permille % 1000 + 1000) % 1000;
        // The window wraps past 0, which is why this is an OR. 725 and 275 are literals, not the
        // table constants, so moving a table break leaves them unchanged.
        return p >= 725 || p < 275;
    }

    /// <summary>The straight ramp between two table breaks, floored.</summary>
    private static int Ramp(int p, int from, int to) => (p - from) * 1000 / (to - from);
}
