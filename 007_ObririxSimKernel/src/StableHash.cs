using System.Text.Json;

namespace Obririx.Sim.Kernel;

/// <summary>
/// Fixed kernel-wide FNV-1a 32-bit hash, used for name → id hashes. Never
/// <c>string.GetHashCode</c> (DES-126, NREFU-010).
/// </summary>
public static class StableHash
{
    /// <summary>
    /// The state-hash seed: XxHash64 over the state bytes is seeded with this fixed constant
    /// (DES-131, D6-32).
    /// </summary>
    public const long StateSeed = 6075447514499973121L;

    public static uint Fnv1a32(string text)
    {
        // FNV-1a hashes the UTF-8 bytes, so the result does not depend on runtime or platform. The
        // multiply relies on uint wraparound in an unchecked context.
        uint hash = 0x_811c_9dc5;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
        {
            hash ^= b;
            hash *= 16777619;
        }
        return hash;
    }

    /// <summary>The state hash: XxHash64 of a snapshot's bytes (DES-131, D6-32).</summary>
    public static ulong Hash64(ReadOnlySpan<byte> bytes) =>
        System.IO.Hashing.XxHash64.HashToUInt64(bytes, StateSeed);

    /// <summary>
    /// Always 16 zero-padded lowercase hex digits, independent of culture.
    /// </summary>
    public static string Hex(ulong h) => h.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
}
