using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>How a kill's Embers split across alive seats, as a base figure
/// and a party figure.
///
/// Whole integers, the way combat damage is. The party figure is at least
/// the base and at most sixteen times it.</summary>
public readonly record struct KillShare(long Base, long Party)
{
    /// <summary>A kill by a seat on its own.</summary>
    public static readonly KillShare Whole = new(1, 1);

    /// <summary>
    /// Base * 16 is worked in long, so a party figure may be up to sixteen times the base. Base 3
    /// allows Party 3 to 48.
    /// </summary>
    public bool Valid => Base >= 1 && Party >= Base && Party <= Base * 4L * 4L;
}

/// <summary>The camp, as a playable rectangle, descent.md section 4.
/// Inclusive on all four sides.</summary>
public readonly record struct CampArea(int X0, int Y0, int X1, int Y1)
{
    /// <summary>
    /// Both sides must be strictly larger, so a single row or column is not valid.
    /// </summary>
    public bool Valid => X1 > X0 && Y1 > Y0;

    public bool Contains(int x, int y) => x >= X0 && x <= X1 && y >= Y0 && y <= Y1;
}

/// <summary>The merchant's book: three random modifiers a visit, a reroll
/// that costs more each time, the pot buys (descent.md section 4).
///
/// Rolled off the run seed, so the same seed always comes up with the same
/// book; the outcome has to be the same in single and in peer-to-peer.</summary>
public static class RunShop
{
    public const int Offers = 3;
    public const int Pots = 2;

    /// <summary>The merchant stream, a tag no other stream in the tree uses.</summary>
    private const uint Stream = 0x53484F50; // "SHOP"

    /// <summary>
    /// Offer tags never set bits 20 to 23 while there are fewer than 16 offers, and this counter
    /// does, so the pot draw never repeats an offer draw.
    /// </summary>
    private const uint PotDraw = 0xFFFFFFF0;

    /// <summary>What the next reroll costs, capped at the most Embers a price may be.</summary>
    public static int RerollPrice(RunEconomyDef economy, int rerolls)
        => (int)IntMath.Min(RunEconomyDef.MaxEmbers, economy.Reroll + (long)economy.RerollStep * rerolls);

    /// <summary>What one buy costs the party: the price a head times up to four heads.</summary>
    public static int PotPrice(RunEconomyDef economy, PotBuy buy, int party)
        => economy.PotPerHead(buy) * IntMath.Clamp(party, 1, 4);

    /// <summary>Three offers, drawn whole from what the book still holds
    /// and the party has not taken, a Fisher-Yates pass off the run seed,
    /// so the same draw is the same across a reconnect. Zero is an empty
    /// offer. Nothing rolls for an empty offer.</summary>
    public static void DrawOffers(ulong seed, int seat, int camp, int rerolls,
        RunModifierBook book, ReadOnlySpan<uint> held, Span<uint> offers)
    {
        var all = book.All;
        // Hashes the party already holds are skipped, so nothing held is offered again.
        Span<uint> pool = stackalloc uint[all.Count];
        int n = 0;
        for (int i = 0; i < all.Count; i++)
        {
            if (held.IndexOf(all[i].Hash) < 0)
            {
                pool[n++] = all[i].Hash;
            }
        }
        // The seat goes in the top byte, the low 16 bits of the reroll count in bits 4 to 19, and
        // the offer index is added into the low 4. Each seat and each reroll get their own draws.
        // The count wraps every 65536 rerolls.
        uint tag = (uint)((seat << 24) | ((rerolls & 0xFFFF) << 4));
        for (int i = 0; i < offers.Length; i++)
        {
            // Fewer candidates than slots leaves the last slots at 0 without drawing.
            if (i >= n)
            {
                offers[i] = 0;
                continue;
            }
            ulong draw = CounterRng.Draw(seed, Stream, camp, default, tag + (uint)i);
            // Picks from the untaken tail, pool[i..n-1], then swaps the pick to the front, so no
            // hash comes up twice. With n = 5 and i = 1, the pick is 1 to 4.
            int pick = i + (int)CounterRng.Below(draw, (uint)(n - i));
            (pool[i], pool[pick]) = (pool[pick], pool[i]);
            offers[i] = pool[i];
        }
    }

    /// <summary>Which two of the three buys a camp visit offers, off the run seed.</summary>
    public static (PotBuy, PotBuy) PotBuys(ulong seed, int camp)
        => CounterRng.Below(CounterRng.Draw(seed, Stream, camp, default, PotDraw), 3) switch
        {
            0 => (PotBuy.Ration, PotBuy.Spark),
            1 => (PotBuy.Aura, PotBuy.Spark),
            _ => (PotBuy.Aura, PotBuy.Ration),
        };
}
