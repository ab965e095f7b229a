/*
 * Describes a melee window as a number of ticks before and after a judged moment. It is read from
 * JSON with each side limited to 0–2 ticks, and written in order to a canonical simulation stream.
 */
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct MeleeSweep(int BeforeTicks, int AfterTicks)
{
    public const int MaxTicks = 2;

    public static readonly MeleeSweep None = default;

    public int Count => BeforeTicks + AfterTicks + 1;

    public long At(int k, long judgedMs, long latestMs)
    {
        // Step k runs from 0 to Count-1 at 20 ms per tick. With BeforeTicks 2, k 0 gives judgedMs
        // minus 40, and any step past latestMs is capped there.
        long now = judgedMs + (k - BeforeTicks) * 20L;
        return now < latestMs ? now : latestMs;
    }

    public void WriteCanonical(SimWriter w)
    {
        w.WriteInt32(BeforeTicks);
        w.WriteInt32(AfterTicks);
    }

    public static MeleeSweep Parse(string family, JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out JsonElement a))
            return None;
        if (a.ValueKind != JsonValueKind.Array || a.GetArrayLength() != 2)
            throw new FormatException($"{family}: {name} is [before, after]");
        var sweep = new MeleeSweep(a[0].GetInt32(), a[1].GetInt32());
        if (sweep.BeforeTicks is < 0 or > MaxTicks || sweep.AfterTicks is < 0 or > MaxTicks)
            throw new FormatException($"{family}: {name} ticks must be 0 to {MaxTicks}");
        return sweep;
    }
}
