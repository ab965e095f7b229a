using System.Text.Json;

namespace Obririx.Sim.Kernel;

/// <summary>
/// The simulation. Advancing the clock and replacing the entire simulation state are the only
/// operations that exist on the type; there is no API that mutates the clock or replaces the state
/// from outside a system run. `Step` is the advance interface: apply a batch of commands, run every
/// system in schedule order, advance one tick.
/// </summary>
public sealed class Simulation
{
    /// <summary>
    /// Section id for the kernel's own state and for the two kernel pseudo-systems. Kernel systems
    /// are dispatched by system id in Step and never get a SystemContext.
    /// </summary>
    public const string KernelSection = "kernel";
    public const string CommandsSystem = "commands";
    public const string TimerDrainSystem = "timer-drain";
    public const int KernelSchemaVersion = 1;

    private readonly SimConfig _config;

    /// <summary>
    /// Every simulation seeds this tick. DES-132: genesis is the initial state and seeds no timers.
    /// </summary>
    public long Tick { get; private set; }

    public ulong Seed { get; }
    public DefDb Defs { get; }
    public Schedule Schedule { get; }
    public CommandCodec Codec { get; }
    public ModuleSet ModuleSet { get; }

    /// <summary>The accepted commands in accept order. Rejected commands are never logged.</summary>
    public IReadOnlyList<CommandLogEntry> CommandLog => _log;

    // Running system contexts, one per schedule rank, created on a system's first run.
    private readonly SystemContext[] _systemContexts;

    internal SimRegistry Registry { get; }

    /// <summary>
    /// Host-side read-only view of live entities — for render and input mapping, not simulation.
    /// The instance is created once at build and forwards to the registry, so identity is stable
    /// and post-load attachment (entity views) keeps working.
    /// </summary>
    public HostEntityView EntityView { get; }

    // The view handed to systems. Internal — host code uses the EntityView property.
    internal IEntityView EntitiesReadOnly { get; }

    /// <summary>The build's simulation configuration (e.g. input capture mode).</summary>
    internal SimConfig Config => _config;

    private readonly Dictionary<string, ModuleRegistration> _modulesById = new(StringComparer.Ordinal);

    internal ModuleRegistration ModuleById(string id) => _modulesById[id];

    internal IReadOnlyList<ModuleRegistration> RegisteredModules => Registry.Modules;

    // Structural buffers, one per packed system rank (owner 0 for the kernel pseudo-systems).
    private readonly StructuralBuffer[] _structural;

    // Structural apply context — the composition root, always in scope.
    private readonly StructuralApplyContext _apply;

    // Packed rank -> system access / qualified id, for per-run diagnostics.
    private readonly SystemAccess[] _accessByRank;
    private readonly string[] _systemIdByRank;

    // The running system's access record, for the Require facade when a system (not a command)
    // is running. Mutated per system run.
    internal readonly RunningSystem RunningSystem = new();

    // Command time-travel state (NCMD-010..072, DES-190). _pendingBase is the pre-first-command
    // base save of a command window between Step and the next tick finalize; _pendingCommands are
    // that window's encoded commands; _reapplying suppresses logging during load re-apply.
    private byte[]? _pendingBase;
    private readonly List<byte[]> _pendingCommands = [];
    internal MessageBus Messages { get; } = new();
    private bool _reapplying;
    internal EntityRegistry Entities { get; } = new();
    private long _nextCommandSequence;
    internal TimerQueue Timers { get; } = new();

    // Reusable per-step fire structures: per-owner fired-timer lists, the list of owners used this
    // tick (cleared for reuse next step instead of reallocating), and the drain scratch buffer. Each
    // per-owner list is the byte-exact view handed through Context.FiredTimers; null = no timers.
    private readonly Dictionary<uint, List<TimerEntry>> _firedTimers = [];
    private readonly List<List<TimerEntry>> _firedUsed = [];
    private readonly List<TimerEntry> _drained = [];
    // Persistent per-tick scratch buffers, cleared (capacity kept) at the start of each Step.
    // Events sort by (producer rank, publish order index) — total, run-to-run stable.
    private readonly List<(int Producer, int Order, SimEvent E)> _events = [];
    private readonly List<CommandOutcome> _outcomes = [];
    private readonly List<SimEvent> _eventsOut = [];
    private readonly List<CommandLogEntry> _log = [];

    private Simulation(SimConfig config, ModuleSet modules, DefDb defs, ulong seed)
    {
        _config = config;
        ModuleSet = modules;
        Defs = defs;
        Seed = seed;
        // The registry gets a delegate instead of the current value so that it always reads the
        // live tick. At this point Tick is still 0.
        Registry = SimRegistry.Build(modules, defs, RunningSystem, Seed, () => Tick);
        foreach (var m in Registry.Modules) _modulesById[m.Id] = m;
        Codec = new CommandCodec(Registry.CommandsByType, Registry.CommandsById);
        Schedule = BuildSchedule(Registry, config.ScheduleTieSeed);
        // Per-rank structural buffers, allocated once here — running a system only resets counts.
        _structural = new StructuralBuffer[Schedule.Systems.Count];
        _accessByRank = new SystemAccess[Schedule.Systems.Count];
        _systemContexts = new SystemContext[Schedule.Systems.Count];
        _systemIdByRank = new string[Schedule.Systems.Count];
        foreach (var s in Schedule.Systems)
        {
            // Kernel pseudo-systems get no access record or id. Their slots stay null, and the
            // running-system facade is cleared while they run.
            if (s.Decl.ModuleId != KernelSection)
            {
                _accessByRank[s.StableRank] = Registry.Access[s.Decl.QualifiedId];
                _systemIdByRank[s.StableRank] = s.Decl.QualifiedId;
            }
        }
        foreach (var s in Schedule.Systems)
            _structural[s.StableRank] = new StructuralBuffer(s.Decl.ModuleId == KernelSection ? 0 : _modulesById[s.Decl.ModuleId].NumericId);
        _apply = new StructuralApplyContext(this);
        EntitiesReadOnly = new ReadOnlyEntities(Entities);
        EntityView = new HostEntityView(Entities);
    }

    public static Simulation New(SimConfig config, ModuleSet modules, DefDb defs, ulong seed) => new(config, modules, defs, seed);

    /// <summary>
    /// Build schedule for a module set, with no def data — structural and pairwise access checks
    /// only. A configurator's access depends on which defs it reads, so def-aware building
    /// must satisfy configurators.
    /// </summary>
    public static Schedule BuildSchedule(ModuleSet modules, ulong? tieSeed = null) =>
        BuildSchedule(SimRegistry.Build(modules), tieSeed);

    /// <summary>Def-aware build schedule.</summary>
    internal static Schedule BuildSchedule(ModuleSet modules, DefDb defs, ulong? tieSeed = null) =>
        BuildSchedule(SimRegistry.Build(modules, defs), tieSeed);

    /// <summary>
    /// Component schemas of a module set for tooling — the GTIR extension's reserved-key input
    /// (DES-188). No def data: configurator declarations are built against empty defs.
    /// </summary>
    public static IReadOnlyList<DefSchema> DefSchemas(ModuleSet modules) =>
        SimRegistry.Build(modules, DefDb.Empty).DefSchemas;

    /// <summary>
    /// The commands pseudo-system runs in Phase.Commands and the timer drain runs in Phase.Pre.
    /// Their place in the schedule is the only thing that orders them against module systems.
    /// </summary>
    private static Schedule BuildSchedule(SimRegistry reg, ulong? tieSeed) => ScheduleBuilder.Build(
        new SystemDecl[] { new SystemDecl(KernelSection, CommandsSystem, Phase.Commands, [], [], [], [], 0, null),
         new SystemDecl(KernelSection, TimerDrainSystem, Phase.Pre, [], [], [], [], 0, null) }
            .Concat(reg.Systems).ToList(), reg.OwnerOfKey, tieSeed);

    /// <summary>The loaded module's view by type — the module wires its systems with it at build.</summary>
    public TView View<TView>() where TView : class => Registry.GetView<TView>();

    /// <summary>Advance one tick with no commands.</summary>
    public StepResult Step() => Step(ReadOnlySpan<Command>.Empty);

    /// <summary>
    /// Apply commands against the current state without advancing the clock. The first non-empty
    /// batch of a window takes the base save; the window's encoded commands are retained for
    /// <see cref="Save"/> until the next tick finalizes them.
    /// </summary>
    public StepResult ApplyCommands(ReadOnlySpan<Command> commands)
    {
        // The returned StepResult wraps these reused lists directly. Callers must copy them before
        // the next Step or ApplyCommands call.
        var outcomes = _outcomes; outcomes.Clear();
        _eventsOut.Clear();
        // An empty batch takes no base save, so it does not open a command window.
        if (commands.IsEmpty) return new StepResult(Tick, outcomes, _eventsOut);
        // Every command is encoded before the base save or any execution. If encoding throws,
        // nothing has been saved or applied yet.
        var encoded = new List<byte[]>(commands.Length);
        foreach (var command in commands)
        {
            var w = new SimWriter(256);
            Codec.Write(w, command);
            encoded.Add(w.ToArray());
        }
        // Only the first batch of a window takes the save. It captures state before any of the
        // window's commands ran, so base plus pending commands can rebuild the current state.
        _pendingBase ??= SaveFormat.Write(this);
        _pendingCommands.AddRange(encoded);
        RunCommands(commands, outcomes);
        return new StepResult(Tick, outcomes, _eventsOut);
    }

    /// <summary>True inside a command window: commands applied and not yet finalized by a tick.</summary>
    public bool HasAppliedCommands => _pendingBase is not null;

    /// <summary>
    /// The one advance operation (DES-130): `commands` are accepted against the current state, then
    /// the schedule runs, then the clock increments.
    /// </summary>
    public StepResult Step(ReadOnlySpan<Command> commands)
    {
        // A tick closes the window. Commands applied since the last tick become ordinary state and
        // no longer need replaying.
        _pendingBase = null;
        _pendingCommands.Clear();
        var tick = Tick;
        var outcomes = _outcomes; outcomes.Clear();
        _events.Clear();
        _eventsOut.Clear();
        // Only the per-owner lists filled last tick are cleared. The dictionary keeps its lists,
        // so firing timers does not reallocate.
        foreach (var used in _firedUsed) used.Clear();
        _firedUsed.Clear();

        var order = Schedule.Systems;
        var i = 0;
        // This relies on Schedule.Systems being grouped by phase in Phases.InOrder order. i
        // carries over from one phase to the next.
        for (var pi = 0; pi < Phases.InOrder.Length; pi++)
        {
            var phase = Phases.InOrder[pi];
            for (; i < order.Count && order[i].Decl.Phase == phase; i++)
            {
                var sys = order[i];
                if (sys.Decl.ModuleId == KernelSection)
                {
                    if (sys.Decl.SystemId == CommandsSystem) RunCommands(commands, outcomes);
                    else if (sys.Decl.SystemId == TimerDrainSystem) DrainTimers();
                    continue;
                }
                var access = _accessByRank[sys.StableRank];
                // Created once per rank on first run and reused on later ticks.
                var ctx = _systemContexts[sys.StableRank]
                    ??= new SystemContext(this, sys, access, _structural[sys.StableRank]);
                ctx.BeginRun();
                RunningSystem.Access = access;
                RunningSystem.QualifiedId = _systemIdByRank[sys.StableRank];
                // The finally block clears the facade so that an exception cannot leave a stale
                // access record behind for later Require checks.
                try { sys.Decl.Run!(ctx); } finally { RunningSystem.Access = null; RunningSystem.QualifiedId = null; }
            }
            // Phase boundary: apply structural buffers in stable schedule order, then roll the
            // message buses (DES-127).
            ApplyStructuralBuffers();
            Messages.PhaseBoundary();
        }

        Messages.EndTick();
        Entities.EndTick();
        // Systems saw the pre-increment tick, and the result reports that same tick. For example,
        // a step run at Tick 5 returns Tick 5 and leaves Tick at 6.
        Tick = tick + 1;

        // Deterministic event order: by producer rank, then publish order.
        _events.Sort((a, b) => a.Producer != b.Producer ? a.Producer.CompareTo(b.Producer) : a.Order.CompareTo(b.Order));
        foreach (var t in _events) _eventsOut.Add(t.E);
        return new StepResult(tick, outcomes, _eventsOut);
    }

    private void ApplyStructuralBuffers()
    {
        for (var rank = 0; rank < _structural.Length; rank++)
        {
            var buf = _structural[rank];
            // Empty buffers are skipped without touching the running-system facade.
            if (buf.Count == 0) continue;
            // Applying runs the owning module's spawn initializers — REQUIRE authority at
            // execution (DES-126).
            RunningSystem.Access = _accessByRank[rank];
            RunningSystem.QualifiedId = _systemIdByRank[rank];
            try { buf.Apply(this, _apply); } finally { RunningSystem.Access = null; RunningSystem.QualifiedId = null; }
        }
    }

    private void RunCommands(ReadOnlySpan<Command> commands, List<CommandOutcome> outcomes)
    {
        foreach (var command in commands)
        {
            // A sequence number is consumed even by rejected commands. The counter is part of the
            // kernel section, so it survives save and load.
            var seq = _nextCommandSequence++;
            var reg = CommandRegistrationFor(command);
            // Follow-up-only commands are refused at top level before Validate runs.
            var verdict = reg.FollowUpOnly
                ? CommandResult.Reject("kernel.follow-up-only")
                : reg.Validate((_commandRead ??= new CommandReadContext(this)).Reset(command.Player, 0, false), command);
            if (verdict.Ok)
                reg.Execute((_commandExec ??= new CommandContext(this, reg.Owner, seq, command.Player)).ResetTopLevel(reg.Owner, seq, command.Player), command);
            // Every command gets an outcome, accepted or rejected.
            outcomes.Add(new CommandOutcome(seq, reg.TypeId, command.Player, verdict.RejectCode));
            // The logged tick is the current one. Inside Step the commands run before the
            // increment, so this is the tick being stepped.
            if (_config.RecordCommandLog && !_reapplying)
                _log.Add(new CommandLogEntry(Tick, seq, command, verdict.RejectCode));
        }
    }

    // Reusable accept-path sessions: the read context and the command context outlive the
    // command, keeping the accept path allocation-free.
    private CommandReadContext? _commandRead;
    private CommandContext? _commandExec;

    internal CommandRegistration CommandRegistrationFor(Command c)
    {
        // Throwing here aborts the rest of the batch. Commands earlier in the same batch have
        // already executed and used their sequence numbers.
        if (!Registry.CommandsByType.TryGetValue(c.GetType(), out var reg))
            throw new InvalidOperationException("command " + c.GetType().Name + " is not registered by any module");
        return reg;
    }

    /// <summary>Drain due timers (owner then due order) and bucket them per owner seam.</summary>
    private void DrainTimers()
    {
        _drained.Clear();
        Timers.Drain(Tick, _drained);
        foreach (var t in _drained) {
            if (!_firedTimers.TryGetValue(t.OwnerModule, out var list))
                _firedTimers[t.OwnerModule] = list = [];
            // A list is registered for clearing only on its first fire this tick. This depends on
            // Step having emptied every used list.
            if (list.Count == 0) _firedUsed.Add(list);   // first fire of this owner this tick
            list.Add(t);
        }
        _drained.Clear();
    }

    /// <summary>
    /// Returns the live per-owner list. Its contents are valid only until the next Step.
    /// </summary>
    internal IReadOnlyList<TimerEntry> FiredTimersFor(uint moduleId) =>
        _firedTimers.TryGetValue(moduleId, out var list) && list.Count > 0
            ? list
            : Array.Empty<TimerEntry>();

    /// <summary>Record a published event, tagged with its producer system rank (DES-127).</summary>
    internal void PublishEvent(int producerRank, SimEvent e) => _events.Add((producerRank, _events.Count, e));

    // --- state hashing (DES-131), versioning + defs hash (DES-188) ---

    // Reusable hash-path writers; sized once (large enough for any module section), so ModuleHashes/
    // StateHash are allocation-free in steady state.
    private SimWriter? _hashSection;
    private SimWriter? _hashCombine;

    /// <summary>The envelope kernel section bytes. <paramref name="forHash"/> is the hash flavor —
    /// identical bytes today (scenario activation folds into the tag section).</summary>
    internal byte[] KernelSectionBytes(bool forHash = false) { var w = new SimWriter(); WriteKernelSection(w, forHash); return w.ToArray(); }

    private void WriteKernelSection(SimWriter w, bool forHash)
    {
        // The field order is the format. ReadKernelSection must read in the same order.
        w.WriteInt64(Tick);
        w.WriteInt64(_nextCommandSequence);
        Entities.Write(w, forHash);
        Timers.Write(w);
    }

    private void ReadKernelSection(ReadOnlySpan<byte> bytes)
    {
        var r = new SimReader(bytes);
        Tick = r.ReadInt64();
        _nextCommandSequence = r.ReadInt64();
        Entities.Read(ref r);
        Timers.Read(ref r);
        // Leftover bytes are refused rather than ignored.
        if (!r.End) throw new SimFormatException("trailing bytes in kernel section");
    }

    /// <summary>Envelope payload: the module's own section bytes.</summary>
    internal static byte[] ModuleSectionBytes(ModuleRegistration m)
    {
        var w = new SimWriter();
        m.WriteSection?.Invoke(w);
        return w.ToArray();
    }

    private ulong SectionHash(ModuleRegistration? m)
    {
        // The shared writer makes SectionHash non-reentrant. It must stay a different writer from
        // _hashCombine, because StateHash writes entries while section hashes are being computed.
        var w = _hashSection ??= new SimWriter(4096);
        w.Clear();
        // A null module stands for the kernel section, written in its hash flavor.
        if (m is null) WriteKernelSection(w, true);
        else m.WriteSection?.Invoke(w);
        return StableHash.Hash64(w.Span);
    }

    /// <summary>Per-section state hashes in stable section order (kernel first, then modules).</summary>
    public HashVector ModuleHashes()
    {
        var ms = Registry.Modules;
        var parts = new (string, ulong)[ms.Count + 1];
        // The kernel is always at index 0, and modules follow in registry order.
        parts[0] = (KernelSection, SectionHash(null));
        for (var i = 0; i < ms.Count; i++) parts[i + 1] = (ms[i].Id, SectionHash(ms[i]));
        return new HashVector(parts);
    }

    /// <summary>Combined state hash = hash over the concatenation of all sections' bytes, each
    /// preceded by a length-prefixed section key. Equal state on two machines → equal hash.</summary>
    public ulong StateHash()
    {
        // The kernel is a section; the key frames keep the hash unambiguous across sections.
        var parts = _hashCombine ??= new SimWriter(256);
        parts.Clear();
        // The same entries in the same order as ModuleHashes, so StateHash() equals
        // ModuleHashes().Combined().
        HashVector.WriteEntry(parts, KernelSection, SectionHash(null));
        var ms = Registry.Modules;
        for (var i = 0; i < ms.Count; i++) HashVector.WriteEntry(parts, ms[i].Id, SectionHash(ms[i]));
        return StableHash.Hash64(parts.Span);
    }

    /// <summary>
    /// Save the current state (NCMD-040). Inside a command window — commands applied and not yet
    /// finalized by a tick — the pre-first-command base save with the window's commands appended.
    /// </summary>
    public byte[] Save()
    {
        // Inside a window, the save is the base plus the commands, not the current state. Loading
        // then replays those commands.
        if (_pendingBase is { } setBase)
            return SaveFormat.WriteWithApplied(setBase, _pendingCommands);
        return SaveFormat.Write(this);
    }

    /// <summary>
    /// Rebuild a simulation from save bytes: load each section, run per-module declared migrations
    /// (DES-138/154), check the defs hash (DES-188, strict refusal on mismatch), and replay the
    /// save's retained applied commands (NCMD-040). Load-time errors (fail-fast): section
    /// schema/migration refusals, section decode errors.
    /// </summary>
    public static Simulation Load(ReadOnlySpan<byte> save, ModuleSet modules, DefDb defs, SimConfig? config = null)
    {
        var data = SaveFormat.Read(save);
        // A defs mismatch is refused before any simulation is constructed.
        if (data.DefHash != defs.Hash)
            throw new SaveIncompatibleException("save was made with def hash " + StableHash.Hex(data.DefHash)
                + ", current defs hash to " + StableHash.Hex(defs.Hash));
        var moduleIds = modules.Ids.ToList();
        var found = data.Modules.Select(m => m.Id).ToList();
        // SequenceEqual requires the same module ids in the same order, not just the same set.
        if (!moduleIds.SequenceEqual(found))
            throw new SaveIncompatibleException($"save modules [{string.Join(",", found)}] do not match running modules [{string.Join(",", moduleIds)}]");

        var sim = new Simulation(config ?? SimConfig.Default, modules, defs, data.Seed);
        // Single throws if the kernel section is missing or duplicated.
        var kernelSec = data.Sections.Single(s => s.Id == KernelSection);
        if (kernelSec.SchemaVersion != KernelSchemaVersion)
            throw new SaveIncompatibleException($"kernel section is schema {kernelSec.SchemaVersion}, this kernel reads {KernelSchemaVersion} (kernel migrations are a contract-change task)");
        sim.ReadKernelSection(kernelSec.Payload);
        foreach (var m in sim.Registry.Modules)
        {
            // SingleOrDefault also throws when a module's section appears twice.
            var sec = data.Sections.SingleOrDefault(s => s.Id == m.Id)
                ?? throw new SaveIncompatibleException($"save has no section for module '{m.Id}'");
            sim.LoadModuleSection(m, sec);
        }

        // Composition-level loaded validators first, then command re-apply (NCMD-030/040): the
        // applied commands validate and replay, recorded trusted and retained verbatim. Logging
        // is suppressed during re-apply: the replayed commands are already inside the base
        // save's window; the next tick finalizes.
        var ctx = new CommandReadContext(sim);
        // Validators and callbacks run in ordinal module-id order, independent of registration
        // order.
        foreach (var m in sim.Registry.Modules.OrderBy(m => m.Id, StringComparer.Ordinal))
            foreach (var v in m.LoadedValidators) v(ctx);
        if (data.AppliedCommands.Count > 0)
        {
            var applied = data.AppliedCommands.Select(b =>
            {
                var r = new SimReader(b);
                var cmd = sim.Codec.Read(ref r);
                if (!r.End) throw new SimFormatException("trailing bytes in an applied command");
                return cmd;
            }).ToArray();
            // Replay takes a fresh base save of the just-loaded state. The loaded simulation is
            // therefore back inside a window, and saving again yields the same base and commands.
            // The replay's outcomes are discarded.
            sim._reapplying = true;
            try { sim.ApplyCommands(applied); }
            finally { sim._reapplying = false; }
        }
        // Restored callbacks after every section decoded and the commands replayed (NCMD-030).
        foreach (var m in sim.Registry.Modules.OrderBy(m => m.Id, StringComparer.Ordinal))
            foreach (var r in m.RestoredCallbacks) r(ctx);
        return sim;
    }

    private void LoadModuleSection(ModuleRegistration m, SaveFormat.Section sec)
    {
        var payload = sec.Payload;
        var schema = sec.SchemaVersion;
        // Applied migrations are taken from the save, so migrations it already recorded are not
        // run again.
        m.AppliedMigrations.Clear();
        m.AppliedMigrations.AddRange(sec.AppliedMigrations);
        // This is a single pass in declaration order, and a migration runs only when its
        // FromVersion equals the current schema. With 1→2 and 2→3 declared in that order, schema 1
        // reaches 3. Declared the other way round, it stops at 2.
        foreach (var mig in m.Migrations)
        {
            if (!m.AppliedMigrations.Contains(mig.Name) && mig.FromVersion == schema)
            {
                payload = mig.Transform(payload);
                schema = mig.FromVersion + 1;
                m.AppliedMigrations.Add(mig.Name);
            }
        }
        // The check uses the schema reached after migrations.
        if (schema != m.SchemaVersion)
            throw new SaveIncompatibleException($"module '{m.Id}' section is schema {schema} after migrations, module expects {m.SchemaVersion}");
        var r = new SimReader(payload);
        // With no ReadSection delegate, any non-empty payload fails the trailing-bytes check.
        m.ReadSection?.Invoke(ref r, schema);
        if (!r.End) throw new SimFormatException("trailing bytes in section '" + m.Id + "'");
    }
}

/// <summary>Save bytes do not match this build's contract: refused, never silently accepted (DES-138/188).</summary>
public sealed class SaveIncompatibleException(string message) : Exception(message);
