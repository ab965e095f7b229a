/*
 * Orders a list of weighted slots. With two or more positive weights, the positive slots are
 * shuffled by weighted draws without replacement, and other slots keep their own index. Each draw
 * uses Stream combined with its draw number.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public static class MoveDeal
{
    public const int MaxWeight = 1000;
    public const uint Stream = 0x8000_0000u;

    public static bool Deals(ReadOnlySpan<int> weights)
    {
        var found = 0;
        foreach (var w in weights)
            if (w > 0 && ++found == 2) return true;
        return false;
    }

    public static void Order(Span<int> order, ReadOnlySpan<int> weights, ModuleRng rng, EntityId self)
    {
        if (Deals(weights)) Deal(order, weights, rng, self);
        else for (var i = 0; i < order.Length; i++) order[i] = i;
    }

    public static void Deal(Span<int> order, ReadOnlySpan<int> weights, ModuleRng rng, EntityId self)
    {
        var n = weights.Length;
        var live = 0;
        Span<int> slot = stackalloc int[n];
        Span<int> w = stackalloc int[n];
        for (var i = 0; i < n; i++)
        {
            order[i] = i;
            if (weights[i] <= 0) continue;
            slot[live] = i;
            w[live++] = weights[i];
        }
        w = w.Slice(0, live);
        for (var k = 0; k < live; k++)
        {
            var pick = CounterRng.PickWeighted(rng.Draw(self, Stream | (uint)k), w);
            // The k-th positive slot receives the picked index, and zeroing that weight keeps it
            // from being drawn twice.
            order[slot[k]] = slot[pick];
            w[pick] = 0;
        }
    }
}
