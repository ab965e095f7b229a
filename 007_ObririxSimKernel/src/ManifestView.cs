namespace Obririx.Sim.Kernel;

/// <summary>
/// What the host sees after <see cref="Simulation.Step(ReadOnlySpan{Command})"/>: the accepted/rejected outcome of each
/// applied command (NCMD-020) and the events published in tick order (DES-128).
/// </summary>
public sealed class StepResult
{
    public long Tick { get; }
    public IReadOnlyList<CommandOutcome> Commands { get; }
    public IReadOnlyList<SimEvent> Events { get; }
    /// <summary>
    /// The lists are stored by reference, not copied. Simulation passes its reused buffers here, so
    /// their contents change on the next Step.
    /// </summary>
    internal StepResult(long tick, IReadOnlyList<CommandOutcome> commands, IReadOnlyList<SimEvent> events)
    {
        Tick = tick; Commands = commands; Events = events;
    }
}

/// <summary>Per-module state hashes plus a deterministic combined hash (DES-131).</summary>
public sealed class HashVector(IReadOnlyList<(string id, ulong hash)> entries) : IEquatable<HashVector>
{
    public IReadOnlyList<(string Id, ulong hash)> Entries { get; } = entries;

    /// <summary>Build a vector from explicit entries.</summary>
    public static HashVector Of(params (string, ulong)[] entries) => new(entries.ToList());

    /// <summary>Combined state hash: XxHash64 over the concatenation of all sections' bytes, each preceded by a length-prefixed section key.</summary>
    public ulong Combined()
    {
        var w = new SimWriter();
        foreach (var (k, h) in Entries) WriteEntry(w, k, h);
        return StableHash.Hash64(w.Span);
    }

    internal static void WriteEntry(SimWriter w, string section, ulong hash)
    {
        w.WriteString(section);
        w.WriteUInt64(hash);
    }

    /// <summary>First section whose hash differs from <paramref name="other"/>'s — failing-tick + module isolation output (NCMD-070).</summary>
    public string? FirstDifference(HashVector other)
    {
        var n = Math.Max(Entries.Count, other.Entries.Count);
        for (var i = 0; i < n; i++)
        {
            // When the lengths differ, the first id present only in the longer vector is reported.
            if (i >= Entries.Count) return other.Entries[i].Id;
            if (i >= other.Entries.Count) return Entries[i].Id;
            // Tuple comparison covers both id and hash, so the same hash under a different section
            // id also counts as a difference.
            if (Entries[i] != other.Entries[i]) return Entries[i].Id;
        }
        return null;
    }

    public bool Equals(HashVector? other) => other is not null && FirstDifference(other) is null;
    public override bool Equals(object? obj) => obj is HashVector h && Equals(h);
    /// <summary>
    /// Equal vectors produce equal Combined values, so this stays consistent with Equals. Only the
    /// low 32 bits are used.
    /// </summary>
    public override int GetHashCode() => (int)Combined();
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (k, h) in Entries) sb.Append(k).Append('=').Append(StableHash.Hex(h)).Append(' ');
        return sb.ToString().TrimEnd();
    }
}
