using System.Globalization;

namespace Obririx.Sim.Kernel;

/// Draw = Philox(counter=(tickLow, entityIndex, entityGeneration, drawIndex),
///              key=Philox(counter=(moduleId, tickHigh, salt, KeyDomain), key=(worldSeedLow, worldSeedHigh)))
/// The module id goes into the key, not the counter, so modules drawing at the same
/// (tick, entity, drawIndex) use independent streams.
public static class CounterRng
{
    /// <summary>
    /// This fills the last counter word of key derivation only, so a key block cannot share all
    /// four words with a draw block.
    /// </summary>
    private const uint KeyDomain = 0x544B_4559;

    public static ulong Draw(ulong worldSeed, uint moduleId, long tick, EntityId entity, uint drawIndex, uint salt = 0)
    {
        // The high 32 tick bits go into the key and the low 32 into the counter, so a draw still
        // uses all 64 bits of the tick.
        var keyed = Philox4x32.Generate(
            new Philox4x32.Block(moduleId, (uint)(tick >>> 32), salt, KeyDomain),
            (uint)worldSeed, (uint)(worldSeed >> 32));
        // Only the low 64 bits are returned, and `High64` is discarded.
        return Philox4x32.Generate(
            new Philox4x32.Block((uint)tick, entity.Index, entity.Generation, drawIndex),
            keyed.X0, keyed.X1).Low64;
    }

    /// 128-bit floor(draw * n / 2^64): full range, no modulo bias.
    public static uint Below(ulong draw, uint n)
    {
        if (n == 0) throw new ArgumentOutOfRangeException(nameof(n));
        // The result is always below `n`. For example, a draw of 2^63 with `n` 10 gives 5.
        var wide = (UInt128)draw * n;
        return (uint)(wide >> 64);
    }

    /// Weighted pick by draw and the same multiply-shift, so a pick costs one draw and is order-stable.
    public static int PickWeighted(ulong draw, ReadOnlySpan<int> weights)
    {
        long total = 0;
        foreach (var w in weights)
        {
            if (w < 0) throw new ArgumentOutOfRangeException(nameof(weights), "negative weight");
            // Summing in a `long` keeps int weights from overflowing.
            total += w;
        }
        // Empty or all-zero weights return -1, which callers must handle.
        if (total == 0) return -1;
        // The roll is in 0..total-1. For weights {1,3} and a draw of 2^63, the roll is 2, which
        // picks index 1.
        ulong roll = (ulong)(((UInt128)draw * (ulong)total) >> 64);
        long acc = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            acc += weights[i];
            // A zero weight leaves `acc` unchanged, so its index is never returned.
            if ((ulong)acc > roll) return i;
        }
        return weights.Length - 1; // unreachable: roll < total
    }
}

/// Self-contained so unit tests can exercise the construction without the full hash pipeline.
public static class Philox4x32
{
    private const uint M0 = 0xD251_1F53;
    private const uint M1 = 0xCD9E_8D57;
    private const uint W0 = 0x9E37_79B9;
    private const uint W1 = 0xBB67_AE85;
    public const int Rounds = 10;

    public readonly struct Block : IEquatable<Block>
    {
        public readonly uint X0, X1, X2, X3;
        public Block(uint x0, uint x1, uint x2, uint x3) { X0 = x0; X1 = x1; X2 = x2; X3 = x3; }
        public ulong Low64 => ((ulong)X1 << 32) | X0;
        public ulong High64 => ((ulong)X3 << 32) | X2;
        public bool Equals(Block o) => X0 == o.X0 && X1 == o.X1 && X2 == o.X2 && X3 == o.X3;
        public override bool Equals(object? obj) => obj is Block o && Equals(o);
        public override int GetHashCode() => (int)(X0 ^ X1 ^ X2 ^ X3);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{X0:x8} {X1:x8} {X2:x8} {X3:x8}");
    }

    public static Block Generate(Block counter, uint key0, uint key1)
    {
        uint x0 = counter.X0, x1 = counter.X1, x2 = counter.X2, x3 = counter.X3;
        uint k0 = key0, k1 = key1;
        for (int round = 0; round < Rounds; round++)
        {
            // The key advances by the two constants before every round except the first.
            if (round > 0) { k0 += W0; k1 += W1; }
            ulong p0 = (ulong)M0 * x0;
            ulong p1 = (ulong)M1 * x2;
            uint hi0 = (uint)(p0 >> 32), lo0 = (uint)p0;
            uint hi1 = (uint)(p1 >> 32), lo1 = (uint)p1;
            uint y0 = hi1 ^ x1 ^ k0;
            uint y2 = hi0 ^ x3 ^ k1;
            // Products and key-mixed high halves are placed crosswise for the next round.
            x0 = y0; x1 = lo1; x2 = y2; x3 = lo0;
        }
        return new Block(x0, x1, x2, x3);
    }
}
