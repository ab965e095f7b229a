namespace Obririx.Sim.Kernel;

/// <summary>
/// The context buffered structural edits apply in: the current tick and timer scheduling on
/// behalf of the buffer's owning module.
/// </summary>
public sealed class StructuralApplyContext
{
    private readonly Simulation _sim;
    private uint _owner;

    internal StructuralApplyContext(Simulation sim) => _sim = sim;

    internal void SetOwner(uint ownerModule) => _owner = ownerModule;

    public long Tick => _sim.Tick;

    public void ScheduleTimer(long dueTick, EntityId entity, int kind)
    {
        // The due tick must be strictly later than the current tick. During a phase-boundary apply
        // at Tick 10, the earliest allowed value is 11.
        if (dueTick <= _sim.Tick) throw new ArgumentOutOfRangeException(nameof(dueTick), "timers must be due in a later tick");
        _sim.Timers.Schedule(dueTick, entity, _owner, kind);
    }
}

/// <summary>
/// Non-local, collected structural edits applied at phase boundaries, in stable schedule order —
/// one buffer per declaring system, allocated at build.
/// </summary>
internal sealed class StructuralBuffer(uint ownerModule)
{
    private readonly List<Op> _ops = new();

    public uint OwnerModule { get; } = ownerModule;

    public int Count => _ops.Count;

    public void Spawn(SpawnInit init) => _ops.Add(new Op(Op.OpKind.Spawn, EntityId.None, 0, 0, init));

    public void Despawn(EntityId entity) => _ops.Add(new Op(Op.OpKind.Despawn, entity, 0, 0, null));

    public void Timer(long dueTick, EntityId entity, int kind) => _ops.Add(new Op(Op.OpKind.Timer, entity, dueTick, kind, null));

    /// <summary>Apply this phase's buffered operations in collection order.</summary>
    public void Apply(Simulation sim, StructuralApplyContext apply)
    {
        // The owner is set before any op runs, so timers that spawn initializers schedule through
        // this context are attributed to this buffer's module.
        apply.SetOwner(OwnerModule);
        for (var i = 0; i < _ops.Count; i++)
        {
            var op = _ops[i];
            switch (op.Type)
            {
                case Op.OpKind.Spawn:
                    // The entity is created and initialized immediately, in collection order.
                    // Later ops in this buffer see it.
                    op.Init!(sim.Entities.Create(), apply);
                    break;
                case Op.OpKind.Despawn:
                    sim.Entities.Destroy(op.Entity);
                    break;
                case Op.OpKind.Timer:
                    sim.Timers.Schedule(op.DueTick, op.Entity, OwnerModule, op.Kind);
                    break;
            }
        }
        // Cleared after applying, so the buffer starts empty for the next phase.
        _ops.Clear();
    }

    private readonly struct Op(Op.OpKind type, EntityId entity, long dueTick, int kind, SpawnInit? init)
    {
        public enum OpKind : byte { Spawn, Despawn, Timer }
        public readonly OpKind Type = type;
        public readonly EntityId Entity = entity;
        public readonly long DueTick = dueTick;
        public readonly int Kind = kind;
        public readonly SpawnInit? Init = init;
    }
}
