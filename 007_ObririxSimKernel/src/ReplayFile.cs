/*
 * Turns a replay into bytes and reads it back, with Write and Read walking the same fixed field
 * order: magic, version, seed, def hash, pack refs, module ids, tick count, hash cadence, per-tick
 * command frames, then checkpoint hash vectors. Every list is preceded by its Int32 count, so a
 * field added on one side must be added at the same spot on the other. Write always stamps the
 * current format. Read also accepts format 1, which has no pack list.
 */
namespace Obririx.Sim.Kernel;

/// <summary>
/// A replay artifact: enough to re-simulate a run and compare section hashes to the tick.
/// </summary>
public sealed class ReplayFile
{
    public const uint Magic = 0x52_53_50_54; // "TPSR"

    /// <summary>
    /// Write always stamps this value. Read also accepts 1, so raising this number needs a matching
    /// version branch in Read for whatever the new format adds.
    /// </summary>
    public const int FormatVersion = 2;

    public ulong Seed { get; init; }

    public ulong DefHash { get; init; }

    /// <summary>
    /// The pack manifests the recording def was composed of, in load order (format 2). Empty on
    /// a recording made with nothing but core.
    /// </summary>
    public IReadOnlyList<PackRef> Packs { get; init; } = Array.Empty<PackRef>();

    /// <summary>
    /// Module ids in load order.
    /// </summary>
    public IReadOnlyList<string> ModuleIds { get; init; } = Array.Empty<string>();

    public long Ticks { get; init; }

    /// <summary>Hash cadence of the capture: section hashes are sampled every this many ticks.</summary>
    public int HashEvery { get; init; } = 1;

    /// <summary>Commands that were dispatched at each tick, in dispatch order.</summary>
    public IReadOnlyList<(long Tick, IReadOnlyList<byte[]> Frames)> CommandTicks { get; init; }
        = Array.Empty<(long, IReadOnlyList<byte[]>)>();

    /// <summary>Section hash vectors sampled during the original run.</summary>
    public IReadOnlyList<(long Tick, HashVector Fingerprint)> Checkpoints { get; init; }
        = Array.Empty<(long, HashVector)>();

    public byte[] Write()
    {
        var writer = new SimWriter(1024);
        writer.WriteUInt32(Magic);
        writer.WriteInt32(FormatVersion);
        writer.WriteUInt64(Seed);
        writer.WriteUInt64(DefHash);
        // The pack count comes first, then id and version for each pack. Read relies on this exact
        // pairing order.
        writer.WriteInt32(Packs.Count);
        foreach (var pack in Packs)
        {
            writer.WriteString(pack.Id);
            writer.WriteString(pack.Version);
        }
        writer.WriteInt32(ModuleIds.Count);
        foreach (var id in ModuleIds)
        {
            writer.WriteString(id);
        }
        writer.WriteInt64(Ticks);
        writer.WriteInt32(HashEvery);
        writer.WriteInt32(CommandTicks.Count);
        // Each entry is written as its tick, its payload count, and then the payloads in dispatch
        // order. WriteBytes here must mirror ReadBytes in Read.
        foreach (var (tick, payloads) in CommandTicks)
        {
            writer.WriteInt64(tick);
            writer.WriteInt32(payloads.Count);
            foreach (var payload in payloads)
            {
                writer.WriteBytes(payload);
            }
        }
        writer.WriteInt32(Checkpoints.Count);
        foreach (var (tick, vector) in Checkpoints)
        {
            writer.WriteInt64(tick);
            // The entry count comes first, then section name and hash pairs in the vector's own
            // entry order. Replay compares by section, so reordering entries changes the bytes but
            // not their meaning.
            writer.WriteInt32(vector.Entries.Count);
            foreach (var (section, hash) in vector.Entries)
            {
                writer.WriteString(section);
                writer.WriteUInt64(hash);
            }
        }
        return writer.ToArray();
    }

    public static ReplayFile Read(ReadOnlySpan<byte> bytes)
    {
        var reader = new SimReader(bytes);
        // The magic is checked before anything else is parsed, so a non-replay file fails here and
        // not partway through.
        if (reader.ReadUInt32() != Magic)
        {
            throw new SimFormatException("not a BELLENO replay (bad magic)");
        }
        var version = reader.ReadInt32();
        // With version 1 the pack block is skipped and the packs list stays empty, so reading
        // moves straight to the module count. Version 3 or 0 throws.
        if (version is not (1 or FormatVersion))
        {
            throw new SimFormatException($"unsupported replay format {version}");
        }
        var seed = reader.ReadUInt64();
        var defHash = reader.ReadUInt64();
        var packs = new List<PackRef>();
        if (version >= 2)
        {
            var packCount = reader.ReadInt32();
            for (var i = 0; i < packCount; i++)
            {
                // C# evaluates arguments left to right, so id is read before version, which
                // matches the order Write used.
                packs.Add(new PackRef(reader.ReadString(), reader.ReadString()));
            }
        }
        var moduleCount = reader.ReadInt32();
        var moduleIds = new List<string>();
        for (var i = 0; i < moduleCount; i++)
        {
            moduleIds.Add(reader.ReadString());
        }
        var ticks = reader.ReadInt64();
        var hashEvery = reader.ReadInt32();
        var commandCount = reader.ReadInt32();
        var commandTicks = new List<(long, IReadOnlyList<byte[]>)>();
        for (var i = 0; i < commandCount; i++)
        {
            var tick = reader.ReadInt64();
            var payloadCount = reader.ReadInt32();
            var payloads = new List<byte[]>();
            for (var j = 0; j < payloadCount; j++)
            {
                payloads.Add(reader.ReadBytes().ToArray());
            }
            commandTicks.Add((tick, payloads));
        }
        var checkpointCount = reader.ReadInt32();
        var checkpoints = new List<(long, HashVector)>();
        for (var i = 0; i < checkpointCount; i++)
        {
            var tick = reader.ReadInt64();
            var entryCount = reader.ReadInt32();
            var entries = new List<(string, ulong)>();
            for (var j = 0; j < entryCount; j++)
            {
                // Tuple elements are also evaluated left to right, giving the section name and
                // then its hash, as written.
                entries.Add((reader.ReadString(), reader.ReadUInt64()));
            }
            checkpoints.Add((tick, new HashVector(entries)));
        }
        // Any bytes left after the last checkpoint make the whole file invalid, so an unknown
        // trailing block is rejected and never silently ignored.
        if (!reader.End)
        {
            throw new SimFormatException("trailing bytes in replay");
        }
        // The version that was read is not kept. A format 1 file read here and then written again
        // comes out as format 2 with an empty pack list.
        return new ReplayFile
        {
            Seed = seed,
            DefHash = defHash,
            Packs = packs,
            ModuleIds = moduleIds,
            Ticks = ticks,
            HashEvery = hashEvery,
            CommandTicks = commandTicks,
            Checkpoints = checkpoints,
        };
    }
}
