using System;
using System.Collections.Generic;

namespace Obririx.Sim.Kernel;

/// <summary>
/// A running system's window onto the tick. Reads and writes reach only the
/// tables the system's access set declares.
/// </summary>
public sealed class SystemContext
{
    private readonly Simulation _sim;
    private readonly ScheduledSystem _system;
    private readonly SystemAccess _access;
    private readonly StructuralBuffer _structural;
    private readonly uint _ownerNumericId;
    private ModuleRng _rng;

    internal SystemContext(Simulation sim, ScheduledSystem system, SystemAccess access, StructuralBuffer structural)
    {
        _sim = sim;
        _system = system;
        _access = access;
        _structural = structural;
        // The owning module's numeric id seeds the RNG and picks which fired timers this system
        // sees.
        _ownerNumericId = sim.ModuleById(system.Decl.ModuleId!).NumericId;
        _rng = new ModuleRng(sim.Seed, _ownerNumericId, sim.Tick, system.Decl.RngSalt);
    }

    /// <summary>
    /// Rebuilds the RNG from the current tick on every run. Without this, draws would continue the
    /// stream seeded at the construction tick. The same seed, module, tick and salt always give the
    /// same draws.
    /// </summary>
    internal void BeginRun() => _rng = new ModuleRng(_sim.Seed, _ownerNumericId, _sim.Tick, _system.Decl.RngSalt);

    public long Tick => _sim.Tick;
    public Phase Phase => _system.Decl.Phase;
    public string ModuleId => _system.Decl.ModuleId!;
    public string SystemId => _system.Decl.SystemId;
    public DefDb Defs => _sim.Defs;
    public ModuleRng Rng => _rng;

    /// <summary>Read-only view of the entities.</summary>
    public IEntityView Entities => _sim.EntitiesReadOnly;

    internal int WorkerThreads => _sim.Config.WorkerThreads;

    /// <summary>
    /// Declared read of a register by its CLR type; a registered view is preferred
    /// over the table instance itself.
    /// </summary>
    public T Read<T>() where T : class
    {
        // Access is checked by register key string, not by CLR type.
        if (!_access.Reads.Contains(KeyOf<T>()))
            throw new UndeclaredAccessException($"{_system.Decl.QualifiedId} reads {typeof(T).Name} without declaring it");
        // A registered view takes precedence, so a declared read gets the view rather than the
        // writable table whenever one exists.
        if (_sim.Registry.Views.TryGetValue(typeof(T), out var view))
            return (T)view;
        return (T)_sim.Registry.TableInstances[typeof(T)];
    }

    /// <summary>Declared write of a register by its CLR type.</summary>
    public T Write<T>() where T : class
    {
        if (!_access.Writes.Contains(KeyOf<T>()))
            throw new UndeclaredAccessException($"{_system.Decl.QualifiedId} writes {typeof(T).Name} without declaring it");
        // Writes always receive the table instance itself, never a view.
        return (T)_sim.Registry.TableInstances[typeof(T)];
    }

    /// <summary>
    /// Types missing from the registry's key map fall back to SimRegistry.KeyOf.
    /// </summary>
    private string KeyOf<T>()
        => _sim.Registry.KeyOfType.TryGetValue(typeof(T), out var key) ? key : SimRegistry.KeyOf(typeof(T));

    public void Send<TMsg>(EntityId entity, in TMsg message) where TMsg : struct
        => _sim.Messages.Send(_system.StableRank, entity, in message);

    public IReadOnlyList<Envelope<TMsg>> Messages<TMsg>() where TMsg : struct => _sim.Messages.Read<TMsg>();

    /// <summary>Timers fired for this system's owning module.</summary>
    public IReadOnlyList<TimerEntry> FiredTimers => _sim.FiredTimersFor(_ownerNumericId);

    /// <summary>Schedules a timer for a strictly-later tick.</summary>
    public void ScheduleTimer(long dueTick, EntityId entity, int kind)
    {
        // A due tick equal to the current tick is rejected as well.
        if (dueTick <= _sim.Tick)
            throw new ArgumentOutOfRangeException(nameof(dueTick), "timers must be due in a later tick");
        // Recorded in the structural buffer rather than applied during the run.
        _structural.Timer(dueTick, entity, kind);
    }

    public void Spawn(SpawnInit init) => _structural.Spawn(init ?? throw new ArgumentNullException(nameof(init)));
    public void Despawn(EntityId entity) => _structural.Despawn(entity);

    /// <summary>Partition fork/join over the configured worker threads.</summary>
    public IReadOnlyList<Intent<T>> Partitioned<T>(int rowCount, PartitionWork<T> work) where T : struct
        => Partitions.Run(rowCount, WorkerThreads, work);

    /// <summary>Event publish (Publish phase only).</summary>
    public void Publish(SimEvent e)
    {
        // Checked against the system's declared phase.
        if (Phase != Phase.Publish)
            throw new InvalidOperationException($"{_system.Decl.QualifiedId} publishes a {nameof(SimEvent)} in {Phase}; events leave only in Publish");
        _sim.PublishEvent(_system.StableRank, e);
    }
}
