using System;
using System.Collections.Generic;

namespace Obririx.Sim.Kernel;

// === Module-facing API ==============================================================

/// <summary>
/// One place where a module publishes a typed view over its own table(s). Returned by
/// <see cref="IModuleBuilder.ViewLater{TView}"/> BEFORE the table registration has run, and
/// resolved once, at seal time, into the immutable string key the schedule uses.
/// </summary>
public sealed class ViewHandle<TView>
    where TView : class
{
    /// <summary>
    /// Null until Resolve runs at seal, when Key throws.
    /// </summary>
    private string? _key;
    private RunningSystem? _running;

    /// <summary>
    /// Internal, so only the kernel creates handles, and only through ViewLater.
    /// </summary>
    internal ViewHandle(string declaringModuleId) =>
        DeclaringModuleId = declaringModuleId;

    public string DeclaringModuleId { get; }

    /// <summary>The declared key (<c>table/&lt;module&gt;:&lt;TableType&gt;</c>) the schedule checks accesses against.</summary>
    public string Key =>
        _key ?? throw new InvalidOperationException($"view {typeof(TView).Name} used before registry sealed");

    /// <summary>
    /// The view, with the srv.1 mutation gate armed: a write through a sim VIEW during a SIM system
    /// throws. Ungated only for (a) a render/UI/sim-control caller — which is why this is not an
    /// extension method on the system-facing <see cref="ISim"/> — and (b) the front door's own boot
    /// and load/restore wiring (<see cref="World.CreateRaw"/>, <see cref="World.SetStateRaw"/>).
    /// <para/>
    /// Gating the view rather than every write API covers every mutating surface at once: nothing
    /// mutates a table without going through its view (simulator-surface.md 1.5). The previous
    /// exported-mode gate was an acknowledged proxy that muted the whole instant the first system
    /// ran, letting a system write UI state silently — the bug this ADR exists to close.
    /// </summary>
    public TView Value => Ungated();

    /// <summary>The same view with the gate disarmed. For the front door and seams only.</summary>
    public TView Ungated() =>
        _value ?? throw new InvalidOperationException($"view {typeof(TView).Name} used before registry sealed");

    /// <summary>
    /// Null until seal, so Value and Ungated throw if called during Build.
    /// </summary>
    private TView? _value;

    /// <summary>
    /// Called once per handle, at seal, by the registry. The key is the backing table's key, not a
    /// name for the view.
    /// </summary>
    internal void Resolve(TView value, string key, RunningSystem running)
    {
        _value = value;
        _key = key;
        _running = running;
    }
}

/// <summary>
/// What a module gets to wire itself into the sim: its own tables, its views (registered now or
/// later), its commands, its save section, its systems. It deliberately does NOT hand out any
/// other module's table object — cross-module talk is a view and a command with a declared
/// validator, never a foreign object.
/// </summary>
public interface IModuleBuilder
{
    string ModuleId { get; }

    /// <summary>The world's def store (content.md). This run's data only — no ambient/cache path.</summary>
    DefDb Defs { get; }

    /// <summary>
    /// The world's durable seed (determinism.md 2.2) — fixed per world, learned from <c>NewWorld</c>,
    /// never from the clock. Modules draw via <see cref="RngScope"/>; no other source of randomness
    /// is reachable from inside the world (RULES.md).
    /// </summary>
    ulong WorldSeed { get; }

    /// <summary>
    /// LIVE tick of the world being built — the save-selected clock (<c>SimClock.Tick</c>), already
    /// rewound to the snapshot on a save load. A module whose builder reads it BAKES THE LIVE VALUE
    /// UP AT BUILD TIME: a save load re-runs every module's Build fresh, so building an empty table
    /// at <c>CurrentTick + K</c> yields a table stamped <c>building_start_tick = T + K</c> for the
    /// actually-loaded tick <c>T</c>. The same load site also gets
    /// <see cref="RestoredTick"/> set first (<c>World.SetState</c>, before <c>OnRestored</c> runs), so
    /// a module whose time anchor must re-base to where the save says it is (a
    /// <c>TimeAnchoredScalar</c>, content.md 13.1; a <c>BuildingJobTable</c>) does it in
    /// <see cref="OnRestored"/>, which is the only place the persisted-restored split is meaningful
    /// (RULES.md, restore.md 8.2 step 6). At first boot there is no restore, so a Build that ignored
    /// the clock would do doubly: its anchor was already pinned to it at build time.
    /// </summary>
    long CurrentTick { get; }

    /// <summary>
    /// Restoration callback — the ONLY place a derived/cached view may be rebuilt from
    /// canonical tables (restore.md 8.2 step 6; validate.md: caches must not depend on delivery
    /// order). The context is a read-only view of the restored world; recompute the module's
    /// cache from it. Called once, in module order, after every module's tables are restored.
    /// </summary>
    void OnRestored(Action<CommandReadContext> restoreDerived);

    /// <summary>
    /// Loaded validation hook (restore.md 8.2 step 7): runs after everything is restored,
    /// before installation. Throw to make a semantically impossible save fail as a unit.
    /// </summary>
    void ValidateLoaded(Action<CommandReadContext> validate);

    /// <summary>
    /// Declare a view this module provides, resolved at seal time. Use when the concrete table
    /// instance is constructed after registration (e.g. it depends on Loaders having run).
    /// </summary>
    ViewHandle<TView> ViewLater<TView>()
        where TView : class;

    /// <summary>
    /// Publish this module's own schema for one it owns (content.md, Obririx.Sim.Content): the
    /// wire tag → typed def record, with <paramref name="parse"/> doing the deterministic schema
    /// → validate → normalize → checksum pipeline (the module OWNS its data — storage.md). The
    /// registry only routes records and collects outcomes; it does not parse anything.
    /// </summary>
    void DefType<T>(string typeName, DefParser<T> parse)
        where T : class, IDef;

    /// <summary>Register one of this module's tables and publish it immediately.</summary>
    T Table<T>(T instance)
        where T : class;

    /// <summary>Publish a view over a table registered earlier in this build.</summary>
    void View<TView, TTable>(TView instance)
        where TView : class
        where TTable : class;

    /// <summary>
    /// Register a PLAYER-ISSUED command type. <paramref name="decode"/> is REQUIRED and paired —
    /// a player command is log-recordable or it is unreachable from a player (ADR-0011).
    /// </summary>
    void Command<T>(
        string typeId,
        CommandValidator<T> validate,
        CommandExecutor<T> execute,
        CommandEncoder<T> encode,
        CommandDecoder<T> decode)
        where T : Command;

    /// <summary>
    /// Register a FOLLOW-UP command type (ADR-0011, the small form). A follow-up command is never
    /// issued by anything — it is emitted by a system or by another command's execution, it is not
    /// validated against the player pipeline (it bypasses the queue cap and budget), and — the
    /// CLOSED executor allow-list — it is executable only from a follow-up context the executing
    /// command declared. A player<c>IssueCommand</c> of it is <c>kind_no_codec</c>.
    /// <para/>
    /// <paramref name="decode"/> exists because it still rides the command log (ADR-0011
    /// consequences): log-recordability is orthogonal to origin, so "no log entry" stays
    /// unexpressible rather than a convention. The typed declaration is ahead of the log
    /// container slice (B.1); it is fed the moment that lands.
    /// </summary>
    void FollowUpCommand<T>(
        string typeId,
        CommandValidator<T> validate,
        CommandExecutor<T> execute,
        CommandEncoder<T> encode,
        CommandDecoder<T> decode)
        where T : Command;

    /// <summary>Register this module's section of the world save.</summary>
    void SaveSection(
        int schemaVersion,
        SectionWriter write,
        SectionReader read,
        params SaveMigration[] migrations);

    /// <summary>
    /// Schedule a recurring system. Declare EVERY module table it touches with
    /// <see cref="ISystemBuilder.Reads{T}"/>/<see cref="ISystemBuilder.Writes{T}"/> — the
    /// in-memory exporter's mutation gate is an enforced runtime invariant (tables.md 4.1),
    /// and undeclared access is the "must not depend on hash iteration order" bug class.
    /// </summary>
    ISystemBuilder System(string systemId, Phase phase, SystemRun run);
}

/// <summary>Fluent system declaration.</summary>
public interface ISystemBuilder
{
    /// <summary>
    /// Accepts a table or a view type. A view resolves to its table's key at seal; an unknown type
    /// becomes a seal problem.
    /// </summary>
    ISystemBuilder Reads<T>() where T : class;

    /// <summary>
    /// Only a registered table type is accepted. A view type here is a seal problem.
    /// </summary>
    ISystemBuilder Writes<T>() where T : class;

    /// <summary>Explicit ordering edge; beyond the registration-order default, prefer access edges.</summary>
    ISystemBuilder Before(string qualifiedSystemId);

    /// <summary>
    /// Takes a qualified system id, as Before does.
    /// </summary>
    ISystemBuilder After(string qualifiedSystemId);

    /// <summary>
    /// Explicit RNG-salt override (determinism.md 6.3 forward-compat clause). Salts are
    /// FNV-1a-32 of the qualified id by default; only a same-run collision should need this.
    /// </summary>
    ISystemBuilder RngSalt(uint salt);
}

// === Kernel-internal declarations ====================================================

/// <summary>A compiled registry entry. Paired encode/decode is a registration fact.</summary>
internal sealed class CommandRegistration
{
    public required string TypeId;
    public required Type ClrType;
    public required ModuleRegistration Owner;
    /// <summary>
    /// The wrapper casts to the registered type, so passing a command of another type throws
    /// InvalidCastException.
    /// </summary>
    public required Func<CommandReadContext, Command, CommandResult> Validate;
    public required Action<CommandContext, Command> Execute;
    public required Action<SimWriter, Command> Encode;
    public required DecodeFn Decode;

    /// <summary>
    /// True for a FOLLOW-UP command (ADR-0011, see
    /// <see cref="IModuleBuilder.FollowUpCommand{T}"/>). Player intake keys off this: a player
    /// issuing one fails <c>kind_no_codec</c> up front, exactly as if it were unregistered.
    /// </summary>
    public required bool FollowUpOnly;

    /// <summary>
    /// This is a custom delegate because Func and Action cannot declare a ref parameter.
    /// </summary>
    internal delegate Command DecodeFn(ref SimReader reader);
}

/// <summary>What a system is ALLOWED to touch, frozen at seal — the gate enforces it at runtime.</summary>
public sealed class SystemAccess
{
    /// <summary>
    /// The kernel builds both sets with ordinal comparers from sorted key lists.
    /// </summary>
    internal SystemAccess(HashSet<string> readable, HashSet<string> writable)
    {
        Readable = readable;
        Writable = writable;
    }

    /// <summary>
    /// Includes every key in Writable as well as the declared reads.
    /// </summary>
    public HashSet<string> Readable { get; }

    public HashSet<string> Writable { get; }
}
