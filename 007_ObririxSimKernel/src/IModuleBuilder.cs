namespace Obririx.Sim.Kernel;

/// <summary>
/// Registration handle passed to <see cref="IModule.Build"/>. Defines the module
/// test surface (docs/design/01-architecture.md §2.7):
///   RegisterType&lt;TCommand&gt;()  — codec, topic, schema hash, golden vector
///   RegisterDef&lt;TAbility&gt;()   — parser registration
///   heap-hash of all tables
///
/// Chunk 3 deliverable: IModuleBuilder + the command codec. DefType&lt;T&gt; is part of
/// its signature but wired to DefDb in chunk 4.
/// </summary>
public interface IModuleBuilder
{
    string ModuleId { get; }
    /// <summary>
    /// DefType parsers register into this shared DefDb. Defs from modules later in the manifest
    /// have not been registered yet when this module builds.
    /// </summary>
    DefDb Defs { get; }

    // -- run context at module-build time (for time-bounded content; chunk 4d / standing rule 4).
    // WorldSeed mirrors RngRoot.Raw. CurrentTick is 0 when the runner is built normally (Host owns
    // WorldTime, not DefDb); tests building the runner directly can seed it to model mid-run arrival.

    /// <summary>The world's master RNG seed — `_deterministic_RNG_only`. Test scenarios need it to
    /// reproduce a run or isolate a scenario-before/after across a content change.</summary>
    ulong WorldSeed { get; }

    /// <summary>The tick the runner's <see cref="WorldTime"/> sits at when this module is materialised —
    /// `0` for a normal world (the Host owns the clock); nonzero only when the runner is built directly
    /// (tests staging advanced-world / mid-run-arrival scenarios). For `MatchDefinition.ActiveFrom/
    /// ActiveUntil` (ratified extension, chunk 4d) and any module logic that must not retro-reach a match
    /// already under way.</summary>
    long CurrentTick { get; }

    // -- defs
    void DefType<T>(string typeName, DefParser<T> parse)
        where T : class, IDef;

    /// <summary>Adopt a module-owned table; it becomes visible at Pre within the owning runner's
    /// tick loop — and via the host binding (<c>HrbsRunner.Bind&lt;T&gt;/BindView&lt;T&gt;</c>) to the host
    /// session for the host verbs — only once this module is registered in that runner's
    /// manifest. Known fixed-table gap (own chunk if ever real).</summary>
    T Table<T>(T instance) where T : class;
    /// <summary>
    /// TTable names the table the view sits over. Unlike ViewLater, the instance must already exist
    /// when this is called.
    /// </summary>
    void View<TView, TTable>(TView instance)
        where TView : class
        where TTable : class;
    /// <summary>
    /// This returns a handle instead of an instance, so the view can be supplied after this call.
    /// Callers should not expect it to hold a value during Build.
    /// </summary>
    ViewHandle<TView> ViewLater<TView>()
        where TView : class;

    // -- sim verbs: executors MUTATE the kernel store behind the lens the runner passes them
    // (CommandContext) — nothing module-side holds the live kernel store. Structural effects go
    // through ctx.Structural (the intent marshal, post-Resolve re-reads). --

    void Command<T>(
        string typeId,
        CommandValidator<T> validate,
        CommandExecutor<T> execute,
        CommandEncoder<T> encode,
        CommandDecoder<T> decode)
        where T : Command;

    /// <summary>
    /// This takes the same five delegates as Command. The encoder and decoder must be exact
    /// inverses, because commands are replayed from their encoded form and any drift breaks
    /// checkpoint comparison.
    /// </summary>
    void FollowUpCommand<T>(
        string typeId,
        CommandValidator<T> validate,
        CommandExecutor<T> execute,
        CommandEncoder<T> encode,
        CommandDecoder<T> decode)
        where T : Command;

    // -- save contract (per module section)

    /// <summary>
    /// Sections are versioned; a newer save can load an older save in the same major by
    /// adding migrations. The kernel never parses another module's section.
    /// </summary>
    void SaveSection(int schemaVersion, SectionWriter write, SectionReader read,
                     params SaveMigration[] migrations);

    // -- cross-module restore validation (chunk 4 lands the first validator: cannot
    // start a match while PlayerData.Match is non-empty) --
    void ValidateLoaded(System.Action<CommandReadContext> validate);

    /// <summary>
    /// Re-acquire any handle derived from this module's component state (and rebuild matching
    /// runtime components) once a save brings the loaded data into the live stores. Fires once per
    /// — re-)build path, after component validation, in module order. The derived-component
    /// rebind hook: the caller produces a value sourced from the loaded data only, never live
    /// stores — a restore that needs a prior state captures it before
    /// <see cref="DefDb.Restore"/> and stages it as a value.
    /// </summary>
    void OnRestored(System.Action<CommandReadContext> restoreDerived);

    // -- systems --

    ISystemBuilder System(string systemId, Phase phase, SystemRun run);
}
