namespace Obririx.Sim.Kernel;

/// <summary>Decodes one component row written at the given schema version.</summary>
public delegate TRow RowReader<TRow>(ref SimReader r, int version)
    where TRow : unmanaged;

/// <summary>Encodes one component row at the current schema version.</summary>
public delegate void RowWriter<TRow>(SimWriter w, in TRow row)
    where TRow : unmanaged;

/// <summary>Reads a module's save section written at the given schema version.</summary>
public delegate void SectionReader(ref SimReader r, int schemaVersion);

/// <summary>Writes a module's save section at the current schema version.</summary>
public delegate void SectionWriter(SimWriter w);

/// <summary>Initialises a freshly spawned entity during the structural apply.</summary>
public delegate void SpawnInit(EntityId entity, StructuralApplyContext apply);

/// <summary>Body of a registered system, run once per tick in its phase.</summary>
public delegate void SystemRun(SystemContext ctx);
