using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.DungeonGen;

/// <summary>The generator's own seedable stream: a stream id of its own under the seed and
/// the attempt number, so the same seed and attempt always draw the same numbers.</summary>
public sealed class GenRng
{
    private const uint Stream = 0x4447_454E;

    private readonly ulong _seed;
    private readonly long _attempt;
    private uint _draw;

    public GenRng(ulong seed, int attempt)
    {
        _seed = seed;
        _attempt = attempt;
    }

    // Every draw is the named stream under the seed, the attempt, and a per-generator draw
    // counter, reduced modulo the bound.
    public int Below(int n) => (int)CounterRng.Below(CounterRng.Draw(_seed, Stream, _attempt, default,
        _draw++), (uint)n);

    /// <summary>
    /// Both ends are inclusive: Range(3, 5) draws Below(3) and yields 3, 4 or 5.
    /// </summary>
    public int Range(int lo, int hi) => lo + Below(hi - lo + 1);

    /// <summary>True with probability permille/1000.</summary>
    public bool Chance(int permille) => Below(1000) < permille;

    public bool Coin() => Below(2) == 0;

    /// <summary>A Fisher-Yates shuffle of the list.</summary>
    public void Shuffle<T>(List<T> list)
    {
        for (var i = list.Count - 1; i > 0; i--)
        {
            // j includes i itself. The shuffle takes exactly Count-1 draws, and none for a list of
            // fewer than two items.
            var j = Below(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
