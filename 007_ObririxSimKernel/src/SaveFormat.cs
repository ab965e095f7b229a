using System.Buffers.Binary;

namespace Obririx.Sim.Kernel;

/// <summary>
/// The versioned boundary snapshot container — spec §2.5.
/// <c>MAGIC u32 · FormatVersion i32 · Tick i64 · Seed u64 · DefHash u64 ·
/// ManifestedPacks[] {Id, Version} · RegisteredModules[] {Id, Version} ·
/// Sections[] {Id, SchemaVersion, AppliedMigrations[], Payload[]}</c>.
/// Sections ride the kernel's own fields under the reserved <c>"kernel"</c>
/// section id and each registered module's own.
///
/// Manifests carry only Id + Version — no metadata, authors, or source
/// text. Container fields are byte-exact: any change to the structure, to
/// any id's width, or to the order of the
/// <see cref="Simulation.RegisteredModules"/> sections or the manifested
/// packs changes the bytes.
///
/// The container is the snapshot <i>body</i>, no signing envelope.
/// </summary>
public static class SaveFormat
{
    /// <summary>"TPSS" magic, little-end.</summary>
    public const uint Magic = 0x5353_5054;

    /// <summary>Format version written by <see cref="Write"/> when the save
    /// carries no applied commands — the boundary-state format.</summary>
    public const int FormatVersion = 1;

    /// <summary>Format version written by <see cref="WriteWithApplied"/> —
    /// spec §12.5: the boundary container wrapped with the commands applied
    /// at the snapshot tick. <see cref="Read"/> accepts both.</summary>
    public const int FormatVersionWithAppliedCommands = 2;

    /// <summary>
    /// Spec §12.5: the boundary save wrapped with the commands applied at
    /// that snapshot (the boundary-only <see cref="Write"/> is for
    /// save-now).
    /// </summary>
    internal static byte[] WriteWithApplied(
        byte[] boundarySave, System.Collections.Generic.IReadOnlyList<byte[]> commands)
    {
        // The boundary save goes in as one self-delimiting byte blob, so Read can recover it whole
        // and hand it to the format-1 path.
        var writer = new SimWriter(boundarySave.Length + 64);
        writer.WriteUInt32(Magic);
        writer.WriteInt32(FormatVersionWithAppliedCommands);
        // boundarySave must itself start with Magic and FormatVersion 1; Read throws on any other
        // inner header.
        writer.WriteBytes(boundarySave);
        // An empty command list still writes, but Read rejects a format-2 save with no commands;
        // use Write for that case.
        writer.WriteInt32(commands.Count);
        foreach (var command in commands)
        {
            writer.WriteBytes(command);
        }
        return writer.ToArray();
    }

    internal static byte[] Write(Simulation sim)
    {
        var writer = new SimWriter(4096);
        writer.WriteUInt32(Magic);
        writer.WriteInt32(FormatVersion);
        writer.WriteInt64(sim.Tick);
        writer.WriteUInt64(sim.Seed);
        writer.WriteUInt64(sim.Defs.Hash);
        writer.WriteInt32(sim.Defs.Packs.Count);
        foreach (var pack in sim.Defs.Packs)
        {
            writer.WriteString(pack.Id);
            writer.WriteString(pack.Version);
        }
        var modules = sim.RegisteredModules;
        writer.WriteInt32(modules.Count);
        foreach (var module in modules)
        {
            writer.WriteString(module.Id);
            writer.WriteInt32(module.Manifest.Version);
        }

        // Sections: the kernel's fields first, then each module section
        // in registration order — spec §2.5 analogue.
        writer.WriteInt32(modules.Count + 1);
        // The kernel section always goes first, at schema 1 with no migrations.
        WriteSection(writer, "kernel", 1, System.Array.Empty<string>(),
            sim.KernelSectionBytes(false));
        foreach (var module in modules)
        {
            // Same order as the module manifest above, so section i + 1 belongs to module i.
            WriteSection(writer, module.Id, module.SchemaVersion,
                module.AppliedMigrations, Simulation.ModuleSectionBytes(module));
        }
        return writer.ToArray();
    }

    private static void WriteSection(SimWriter w, string id, int schema,
        System.Collections.Generic.IReadOnlyList<string> migrations, byte[] payload)
    {
        // Field order must match the section loop in Read exactly: id, schema, migration count,
        // migrations, payload.
        w.WriteString(id);
        w.WriteInt32(schema);
        w.WriteInt32(migrations.Count);
        foreach (var m in migrations)
        {
            w.WriteString(m);
        }
        w.WriteBytes(payload);
    }

    /// <summary>The parsed container.</summary>
    public sealed record Data(
        long Tick,
        ulong Seed,
        ulong DefHash,
        System.Collections.Generic.IReadOnlyList<PackRef> Packs,
        System.Collections.Generic.IReadOnlyList<ModuleRef> Modules,
        System.Collections.Generic.IReadOnlyList<Section> Sections)
    {
        /// <summary>The commands <i>applied</i> (stepped in) at the
        /// boundary, preserved for replay. Empty on boundary-state saves;
        /// written as format version 2.</summary>
        public System.Collections.Generic.IReadOnlyList<byte[]> AppliedCommands
        { get; init; } = System.Array.Empty<byte[]>();
    }

    public sealed record ModuleRef(string Id, int Version);

    public sealed record Section(
        string Id, int SchemaVersion, System.Collections.Generic.IReadOnlyList<string> AppliedMigrations, byte[] Payload);

    /// <summary>
    /// Parses a format-1 boundary save, or a format-2 save wrapping one
    /// together with its applied commands; malformed bytes throw
    /// <see cref="SimFormatException"/>.
    /// </summary>
    public static Data Read(System.ReadOnlySpan<byte> bytes)
    {
        var reader = new SimReader(bytes);
        if (reader.ReadUInt32() != Magic)
        {
            throw new SimFormatException("not a TPS save (bad magic)");
        }
        int format = reader.ReadInt32();
        // Format 2 is checked before the format-1 gate because it is a wrapper, not a variant of
        // that layout.
        if (format == FormatVersionWithAppliedCommands)
        {
            var inner = reader.ReadBytes();
            var innerReader = new SimReader(inner);
            // Requiring the inner header to be format 1 makes the recursive Read below take the
            // plain path, so wraps never nest.
            if (innerReader.ReadUInt32() != Magic
                || innerReader.ReadInt32() != FormatVersion)
            {
                throw new SimFormatException(
                    "format-2 save does not wrap a format-1 boundary save");
            }
            var appliedCommands = new System.Collections.Generic
                .List<byte[]>();
            // A zero or negative count adds nothing and is then rejected by the empty check below.
            int appliedCount = reader.ReadInt32();
            for (int i = 0; i < appliedCount; i++)
            {
                appliedCommands.Add(reader.ReadBytes().ToArray());
            }
            if (!reader.End)
            {
                throw new SimFormatException(
                    "trailing bytes after applied commands");
            }
            if (appliedCommands.Count == 0)
            {
                throw new SimFormatException(
                    "format-2 save without applied commands");
            }
            // Tick, seed, hash and sections all come from the inner save; this level only adds the
            // commands.
            return Read(inner) with { AppliedCommands = appliedCommands };
        }
        if (format != FormatVersion)
        {
            throw new SimFormatException($"unsupported save format {format}");
        }
        long tick = reader.ReadInt64();
        ulong seed = reader.ReadUInt64();
        ulong defHash = reader.ReadUInt64();
        var packs = new System.Collections.Generic.List<PackRef>();
        int packCount = reader.ReadInt32();
        // A negative count reads as zero entries here rather than failing, as with the module,
        // section and migration counts below.
        for (int i = 0; i < packCount; i++)
        {
            packs.Add(new PackRef(reader.ReadString(), reader.ReadString()));
        }
        var modules = new System.Collections.Generic.List<ModuleRef>();
        int moduleCount = reader.ReadInt32();
        for (int i = 0; i < moduleCount; i++)
        {
            modules.Add(new ModuleRef(reader.ReadString(), reader.ReadInt32()));
        }
        var sections = new System.Collections.Generic.List<Section>();
        int sectionCount = reader.ReadInt32();
        for (int i = 0; i < sectionCount; i++)
        {
            string id = reader.ReadString();
            int schema = reader.ReadInt32();
            var migrations = new System.Collections.Generic.List<string>();
            int migrationCount = reader.ReadInt32();
            for (int j = 0; j < migrationCount; j++)
            {
                migrations.Add(reader.ReadString());
            }
            sections.Add(new Section(id, schema, migrations, reader.ReadBytes().ToArray()));
        }
        // Every byte must be consumed; extra data after the last section fails the load.
        if (!reader.End)
        {
            throw new SimFormatException("trailing bytes after last save section");
        }
        return new Data(tick, seed, defHash, packs, modules, sections);
    }
}
