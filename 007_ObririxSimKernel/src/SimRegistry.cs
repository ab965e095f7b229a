/*
 * Assembles a world's registry from a ModuleSet in two phases. First it builds a fresh module from
 * each entry's factory and runs its Build against a per-module ModuleBuilder, which writes tables,
 * views, commands, def schemas, the save section and system declarations straight into the shared
 * SimRegistry maps. Then each builder is sealed, ViewLater handles are resolved by exact type, and
 * each system's declared read and write types become sorted table keys in a SystemDecl plus a
 * SystemAccess. Conflicts found while registering throw at once; problems found at seal time are
 * collected and thrown together as one ScheduleException.
 */
#pragma warning disable CA1034, CA1812 // Private nested types: the assembler's internal working state.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Obririx.Sim.Kernel;

internal sealed class SimRegistry
{
    /// <summary>
    /// Filled in ModuleSet entry order, which is ordinal by manifest id.
    /// </summary>
    public readonly List<ModuleRegistration> Modules = new();

    /// <summary>
    /// Table key to owning module id; the TryAdd on this map is what stops two modules from
    /// registering the same table type.
    /// </summary>
    public readonly Dictionary<string, string> OwnerOfKey = new(StringComparer.Ordinal);
    /// <summary>
    /// A table type maps to its own key and a view type maps to the key of the table it sits over,
    /// so access declared through a view is checked as access to that table.
    /// </summary>
    public readonly Dictionary<Type, string> KeyOfType = new();
    /// <summary>
    /// Keyed by exact view type, so a lookup by base class or interface does not find a view
    /// published under a derived type.
    /// </summary>
    public readonly Dictionary<Type, object> Views = new();
    public readonly Dictionary<Type, object> TableInstances = new();

    /// <summary>
    /// Both maps must accept a registration, so type ids and CLR types are each unique across all
    /// modules.
    /// </summary>
    public readonly Dictionary<Type, CommandRegistration> CommandsByType = new();
    public readonly Dictionary<string, CommandRegistration> CommandsById = new(StringComparer.Ordinal);

    public readonly List<SystemDecl> Systems = new();
    public readonly Dictionary<string, SystemAccess> Access = new(StringComparer.Ordinal);

    public readonly List<DefSchema> DefSchemas = new();

    /// <summary>
    /// Falls back to Name only when the runtime reports no FullName.
    /// </summary>
    public static string KeyOf(Type t) => t.FullName ?? t.Name;

    /// <summary>
    /// Throws rather than returning null when no module published this exact view type.
    /// </summary>
    public TView GetView<TView>() where TView : class =>
        Views.TryGetValue(typeof(TView), out var v)
            ? (TView)v
            : throw new InvalidOperationException("no module provides view " + typeof(TView).Name);

    /// <summary>Every module's Build, then view and system-access resolution. Fail-fast on any wiring bug.</summary>
    public static SimRegistry Build(ModuleSet set) => Build(set, DefDb.Empty);

    /// <summary>
    /// Uses a fresh RunningSystem, seed 0, and a tick that always reads 0 through the builder's
    /// default.
    /// </summary>
    public static SimRegistry Build(ModuleSet set, DefDb defs) => Build(set, defs, new RunningSystem());

    /// <summary>
    /// currentTick is kept as a delegate and called on every CurrentTick read, so a module sees
    /// whatever the clock reports while its Build runs.
    /// </summary>
    public static SimRegistry Build(ModuleSet set, DefDb defs, RunningSystem running, ulong worldSeed = 0, Func<long>? currentTick = null)
    {
        var reg = new SimRegistry();

        // Phase 1: every Build().
        var builders = new List<(ModuleRegistration Module, ModuleBuilder Builder)>();
        foreach (var entry in set.Entries)
        {
            // The factory is called here, so each registry gets its own module instance.
            var module = new ModuleRegistration(entry.Factory());
            var builder = new ModuleBuilder(module, reg, defs, worldSeed, currentTick);
            module.Module.Build(builder);
            reg.Modules.Add(module);
            builders.Add((module, builder));
        }

        // Phase 2: seal and resolve. Wiring problems are recorded, not thrown one at a time, so a
        // new module author sees the whole list.
        var problems = new List<string>();
        foreach (var (module, builder) in builders)
        {
            // Every Build has already returned by this point, so the flag only affects a builder
            // reference kept and used later, where OnRestored, ValidateLoaded and ViewLater then
            // throw.
            builder.Sealed = true;
            foreach (var late in builder.LateViews)
            {
                // Because resolution runs after all Builds, a ViewLater in one module can be
                // satisfied by a view that a module later in the set publishes.
                if (!late.TryResolve(reg.Views, reg.KeyOfType, running))
                {
                    problems.Add($"{module.Id} asks for view {late.ViewType.FullName} with ViewLater, but no module publishes it (lookup is by exact type)");
                }
            }

            foreach (var s in builder.Systems)
            {
                var reads = new List<string>();
                var writes = new List<string>();
                // A read may name a table type or a view type, since both have KeyOfType entries;
                // a view resolves to its table's key.
                foreach (var t in s.Reads)
                {
                    if (reg.KeyOfType.TryGetValue(t, out var key))
                    {
                        reads.Add(key);
                    }
                    else
                    {
                        problems.Add($"{module.Id}/{s.Id} reads {t.Name}, which is neither a registered table nor a view");
                    }
                }

                foreach (var t in s.Writes)
                {
                    // A view type has a key but is excluded here, so Writes must name the table
                    // type itself; Writes of a view type is reported as a problem.
                    if (reg.KeyOfType.TryGetValue(t, out var key) && !reg.Views.ContainsKey(t))
                    {
                        writes.Add(key);
                    }
                    else
                    {
                        problems.Add($"{module.Id}/{s.Id} writes {t.Name}, which is not a registered table");
                    }
                }

                // Ordinal sorting makes the lists independent of declaration order: Writes of B
                // then A and Writes of A then B give the same list.
                reads.Sort(StringComparer.Ordinal);
                writes.Sort(StringComparer.Ordinal);

                // Without an RngSalt override the salt is the FNV-1a 32 hash of the system id as
                // passed to System, not of the qualified id.
                var decl = new SystemDecl(module.Id, s.Id, s.Phase, reads, writes, s.Before, s.After, s.Salt ?? StableHash.Fnv1a32(s.Id), s.Run);
                reg.Systems.Add(decl);
                // Readable is reads plus writes, so a table declared only as written is also
                // readable; Writable holds the writes alone.
                reg.Access[decl.QualifiedId] = new SystemAccess(
                    new HashSet<string>(reads.Concat(writes), StringComparer.Ordinal),
                    new HashSet<string>(writes, StringComparer.Ordinal));
            }
        }

        if (problems.Count > 0)
        {
            // Thrown only after every module and system has been inspected, so the exception
            // carries the full list.
            throw new ScheduleException(problems);
        }

        return reg;
    }

    /// <summary>One module's wiring surface during its Build; sealed once Build has returned.</summary>
    private sealed class ModuleBuilder : IModuleBuilder
    {
        private readonly ModuleRegistration _m;
        private readonly SimRegistry _reg;
        private readonly Func<long> _currentTick;

        /// <summary>
        /// Set by phase 2 of Build; only OnRestored, ValidateLoaded and ViewLater check it.
        /// </summary>
        public bool Sealed;
        public readonly List<SystemBuilder> Systems = new();
        public readonly List<ILateView> LateViews = new();

        public ModuleBuilder(ModuleRegistration m, SimRegistry reg, DefDb defs, ulong worldSeed, Func<long>? currentTick)
        {
            _m = m;
            _reg = reg;
            Defs = defs;
            WorldSeed = worldSeed;
            // A null tick source becomes one that always returns 0.
            _currentTick = currentTick ?? (static () => 0L);
        }

        public string ModuleId => _m.Id;

        public DefDb Defs { get; }

        public ulong WorldSeed { get; }

        /// <summary>
        /// Evaluated on each read, not cached at construction.
        /// </summary>
        public long CurrentTick => _currentTick();

        public void OnRestored(Action<CommandReadContext> restoreDerived)
        {
            if (Sealed)
            {
                throw new InvalidOperationException("module '" + _m.Id + "' registered restored callback after Build");
            }

            ArgumentNullException.ThrowIfNull(restoreDerived);
            _m.RestoredCallbacks.Add(restoreDerived);
        }

        public void ValidateLoaded(Action<CommandReadContext> validate)
        {
            if (Sealed)
            {
                throw new InvalidOperationException("module '" + _m.Id + "' registered loaded validation after Build");
            }

            ArgumentNullException.ThrowIfNull(validate);
            _m.LoadedValidators.Add(validate);
        }

        public ViewHandle<TView> ViewLater<TView>()
            where TView : class
        {
            if (Sealed)
            {
                throw new InvalidOperationException($"module '{_m.Id}' called ViewLater<{typeof(TView).Name}> after its Build returned");
            }

            var handle = new ViewHandle<TView>(_m.Id);
            LateViews.Add(new LateView<TView>(handle));
            return handle;
        }

        public void DefType<T>(string typeName, DefParser<T> parse)
            where T : class, IDef
        {
            // The duplicate check is limited to this module, so two different modules may declare
            // the same def type name.
            foreach (var schema in _reg.DefSchemas)
            {
                if (schema.Module == _m.Id && schema.TypeName == typeName)
                {
                    throw new InvalidOperationException($"module '{_m.Id}' declares def type '{typeName}' twice");
                }
            }

            // Adapts the typed parser to the JsonElement-taking delegate that DefSchema stores
            // alongside the CLR type.
            _reg.DefSchemas.Add(new DefSchema(_m.Id, typeName, typeof(T), (JsonElement json) => parse(json)));
        }

        public T Table<T>(T instance)
            where T : class
        {
            // The key comes from the static type argument T, not from the instance's runtime type.
            var key = KeyOf(typeof(T));
            if (!_reg.OwnerOfKey.TryAdd(key, _m.Id))
            {
                throw new InvalidOperationException($"table {key} registered by both '{_reg.OwnerOfKey[key]}' and '{_m.Id}'");
            }

            // These maps are written only after the owner check passes, so a rejected duplicate
            // leaves the first registration in place.
            _reg.KeyOfType[typeof(T)] = key;
            _reg.TableInstances[typeof(T)] = instance;
            _m.Tables[typeof(T)] = instance;
            return instance;
        }

        public void View<TView, TTable>(TView instance)
            where TView : class
            where TTable : class
        {
            // The table must already be registered by this same module, so calling View before
            // Table for that table throws.
            if (!_m.Tables.ContainsKey(typeof(TTable)))
            {
                throw new InvalidOperationException($"module '{_m.Id}' exposes view {typeof(TView).Name} over {typeof(TTable).Name}, which it does not own (register the table first)");
            }

            if (!_reg.Views.TryAdd(typeof(TView), instance))
            {
                throw new InvalidOperationException("view " + typeof(TView).Name + " provided twice");
            }

            // Links the view type to the table key, which is how seal-time read checks accept a
            // view type.
            _reg.KeyOfType[typeof(TView)] = KeyOf(typeof(TTable));
        }

        public void Command<T>(
            string typeId,
            CommandValidator<T> validate,
            CommandExecutor<T> execute,
            CommandEncoder<T> encode,
            CommandDecoder<T> decode)
            where T : Command =>
            Register(typeId, validate, execute, encode, decode, followUpOnly: false);

        public void FollowUpCommand<T>(
            string typeId,
            CommandValidator<T> validate,
            CommandExecutor<T> execute,
            CommandEncoder<T> encode,
            CommandDecoder<T> decode)
            where T : Command =>
            Register(typeId, validate, execute, encode, decode, followUpOnly: true);

        private void Register<T>(
            string typeId,
            CommandValidator<T> validate,
            CommandExecutor<T> execute,
            CommandEncoder<T> encode,
            CommandDecoder<T> decode,
            bool followUpOnly)
            where T : Command
        {
            // Each delegate casts the untyped Command back to T, so passing a command of another
            // type throws InvalidCastException.
            var registration = new CommandRegistration
            {
                FollowUpOnly = followUpOnly,
                TypeId = typeId,
                ClrType = typeof(T),
                Owner = _m,
                Validate = (ctx, c) => validate(ctx, (T)c),
                Execute = (ctx, c) => execute(ctx, (T)c),
                Encode = (w, c) => encode(w, (T)c),
                Decode = (ref SimReader rd) => decode(ref rd),
            };

            // The type id is checked before the CLR type.
            if (!_reg.CommandsById.TryAdd(typeId, registration))
            {
                throw new InvalidOperationException("command type id '" + typeId + "' registered twice");
            }

            if (!_reg.CommandsByType.TryAdd(typeof(T), registration))
            {
                throw new InvalidOperationException("command type " + typeof(T).Name + " registered twice");
            }
        }

        public void SaveSection(
            int schemaVersion,
            SectionWriter write,
            SectionReader read,
            params SaveMigration[] migrations)
        {
            // Versions start at 1; a second call replaces the earlier version, writer, reader and
            // migrations.
            if (schemaVersion < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            }

            _m.SchemaVersion = schemaVersion;
            _m.WriteSection = write;
            _m.ReadSection = read;
            _m.Migrations = migrations;
        }

        public ISystemBuilder System(string systemId, Phase phase, SystemRun run)
        {
            // Only records the declaration; reads, writes and ordering are validated when the
            // registry seals.
            var s = new SystemBuilder(systemId, phase, run);
            Systems.Add(s);
            return s;
        }
    }

    /// <summary>A view asked for with ViewLater, resolved at seal by exact type.</summary>
    private sealed class LateView<TView> : ILateView
        where TView : class
    {
        private readonly ViewHandle<TView> _handle;

        public LateView(ViewHandle<TView> handle) =>
            _handle = handle;

        public Type ViewType => typeof(TView);

        /// <summary>
        /// Any type present in Views also has a KeyOfType entry, because View sets both, so the
        /// indexer below finds the key.
        /// </summary>
        public bool TryResolve(Dictionary<Type, object> views, Dictionary<Type, string> keyOfType, RunningSystem running)
        {
            if (!views.TryGetValue(typeof(TView), out var view))
            {
                return false;
            }

            _handle.Resolve((TView)view, keyOfType[typeof(TView)], running);
            return true;
        }
    }

    private sealed class SystemBuilder : ISystemBuilder
    {
        public readonly List<Type> Reads = new();
        public readonly List<Type> Writes = new();
        public readonly List<string> Before = new();
        public readonly List<string> After = new();
        /// <summary>
        /// Null means no override, and seal falls back to the hash of Id.
        /// </summary>
        public uint? Salt;

        public SystemBuilder(string id, Phase phase, SystemRun run)
        {
            Id = id;
            Phase = phase;
            Run = run;
        }

        public string Id { get; }

        public Phase Phase { get; }

        public SystemRun Run { get; }

        ISystemBuilder ISystemBuilder.Reads<T>()
        {
            Reads.Add(typeof(T));
            return this;
        }

        ISystemBuilder ISystemBuilder.Writes<T>()
        {
            Writes.Add(typeof(T));
            return this;
        }

        ISystemBuilder ISystemBuilder.Before(string q)
        {
            Before.Add(q);
            return this;
        }

        ISystemBuilder ISystemBuilder.After(string q)
        {
            After.Add(q);
            return this;
        }

        ISystemBuilder ISystemBuilder.RngSalt(uint salt)
        {
            Salt = salt;
            return this;
        }
    }

    /// <summary>
    /// Non-generic so late views of different TView types can share one list and be resolved in a
    /// single loop.
    /// </summary>
    private interface ILateView
    {
        Type ViewType { get; }

        bool TryResolve(Dictionary<Type, object> views, Dictionary<Type, string> keyOfType, RunningSystem running);
    }
}
