using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// One species of fish, read from content.
/// </summary>
/// <remarks>
/// <para>
/// A fish has a level to unlock it, the waters it lives in, the behaviours it fights with, how hard it
/// is to land, a length range, the item that comes off the hook, the experience and weight it is
/// worth, the time of day it bites, and a rarity. Level 1 to 30 only.
/// </para>
/// </remarks>
public sealed record FishDef(
    string Id,
    int Level,
    IReadOnlyList<string> Waters,
    FishBehaviour Behaviours,
    int Progress,
    int MinCm,
    int MaxCm,
    string Item,
    int Xp,
    int Weight,
    FishTime Time,
    int RarePerMille = 0) : IDef
{
    /// <summary>The wire name of a fish.</summary>
    public const string TypeName = "fish";

    /// <summary>The content hash of <see cref="Id"/>, cached at construction.</summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>The content hash of the item that comes off the hook.</summary>
    public uint ItemHash { get; } = ContentId.Hash(Item);

    /// <summary>True for a fish with a rare chance.</summary>
    public bool Legendary => RarePerMille > 0;

    /// <summary>
    /// True if the fish bites at <paramref name="tick"/>.
    /// </summary>
    public bool BitesAt(CombatTuning tuning, long tick) => Time switch
    {
        FishTime.Night => tuning.NightAt(tick),
        FishTime.DawnDusk => tuning.TwilightAt(tick),
        _ => true,
    };

    /// <summary>True if the fish lives in the named water.</summary>
    public bool LivesIn(string water)
    {
        foreach (var w in Waters)
        {
            // String == is an ordinal, case-sensitive match, so water names must match content
            // exactly.
            if (w == water)
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc />
    public void WriteCanonical(SimWriter w)
    {
        // This order and these field widths are the canonical form; reordering, adding or widening
        // a field changes the bytes for every fish.
        w.WriteString(Id);
        w.WriteInt32(Level);
        // The count goes before the names so a reader knows how many strings follow.
        w.WriteInt32(Waters.Count);
        foreach (var v in Waters) w.WriteString(v);
        w.WriteByte((byte)Behaviours);
        w.WriteInt32(Progress);
        w.WriteInt32(MinCm);
        w.WriteInt32(MaxCm);
        w.WriteString(Item);
        w.WriteInt32(Xp);
        w.WriteInt32(Weight);
        w.WriteByte((byte)Time);
        w.WriteInt32(RarePerMille);
    }

    /// <summary>Parses a fish from JSON and validates it.</summary>
    /// <exception cref="FormatException">A field is missing, odd or unknown.</exception>
    public static FishDef Parse(JsonElement e)
    {
        // Unknown keys are rejected before any field is read.
        DefJson.Only(e, "id", "level", "waters", "behaviours", "progress", "size_cm", "item", "xp", "weight", "time", "rare_per_mille");
        var id = DefJson.Str(e, "id");

        // An empty list leaves None, which Validate rejects.
        var behaviours = FishBehaviour.None;
        foreach (var b in DefJson.Strs(e, "behaviours"))
        {
            // None is refused so every listed name adds a flag. A repeated name is harmless
            // because flags are ORed.
            if (!Enum.TryParse<FishBehaviour>(b, ignoreCase: true, out var one) || one == FishBehaviour.None)
            {
                throw new FormatException($"fish {id}: behaviour '{b}' (steady, darter, runner, tirer, surge)");
            }

            behaviours |= one;
        }

        // Both ends are clamped to -1..251 before the int cast, so a value beyond int range cannot
        // wrap and is still caught by Validate. For example, [0, 9999999999] becomes [0, 251] and
        // fails on both ends.
        var size = DefJson.Longs(e, "size_cm");
        if (size.Count != 2)
        {
            throw new FormatException("fish " + id + ": size_cm is [min, max]");
        }

        var d = new FishDef(
            id,
            DefJson.Int(e, "level"),
            DefJson.Strs(e, "waters"),
            behaviours,
            DefJson.Int(e, "progress"),
            (int)IntMath.Clamp(size[0], -1, 251),
            (int)IntMath.Clamp(size[1], -1, 251),
            DefJson.Str(e, "item"),
            DefJson.Int(e, "xp"),
            DefJson.Int(e, "weight"),
            DefJson.Enum(e, "time", FishTime.Any),
            DefJson.Int(e, "rare_per_mille", 0));
        d.Validate();
        return d;
    }

    /// <summary>Rejects anything out of range.</summary>
    public void Validate()
    {
        if (!ContentId.IsValid(Id))
        {
            throw new FormatException("fish id '" + Id + "' is not <pack>:<name>");
        }

        if (!ContentId.IsValid(Item))
        {
            throw new FormatException($"fish {Id}: item '{Item}' is not <pack>:<name>");
        }

        if (Level is < 1 or > 30)
        {
            throw new FormatException($"fish {Id}: level is 1 to 30");
        }

        if (Waters.Count is < 1 or > 4)
        {
            throw new FormatException($"fish {Id}: 1 to 4 waters");
        }

        if (Behaviours == FishBehaviour.None)
        {
            throw new FormatException("fish " + Id + ": at least one behaviour");
        }

        if (Progress is < 1 or > 20)
        {
            throw new FormatException("fish " + Id + ": progress is 1 to 20");
        }

        if (MinCm < 1 || MaxCm < MinCm || MaxCm > 250)
        {
            throw new FormatException($"fish {Id}: size_cm needs 1 <= min <= max <= 250");
        }

        if (Xp is < 1 or > 10000)
        {
            throw new FormatException("fish " + Id + ": xp is 1 to 10000");
        }

        if (Weight is < 1 or > 10000)
        {
            throw new FormatException("fish " + Id + ": weight is 1 to 10000");
        }

        // Zero means the fish is not legendary.
        if (RarePerMille is < 0 or > 1000)
        {
            throw new FormatException("fish " + Id + ": rare_per_mille is 0 to 1000");
        }

        // This relies on DawnDusk being the last value of FishTime; any value after it is rejected
        // here.
        if ((byte)Time > (byte)FishTime.DawnDusk)
        {
            throw new FormatException("fish " + Id + ": time is any, night or dawn_dusk");
        }
    }
}
