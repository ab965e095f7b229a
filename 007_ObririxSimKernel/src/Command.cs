namespace Obririx.Sim.Kernel;

/// <summary>Base record for all deterministic commands. Every game command carries the
/// issuing player so the default writer check can gate ownership.</summary>
public abstract record Command
{
    public int Player { get; init; }
}

/// <summary>
/// default(CommandResult) has a null RejectCode, so both Accept and an uninitialised result count
/// as accepted.
/// </summary>
public readonly struct CommandResult
{
    public static readonly CommandResult Accept = default;

    public readonly string? RejectCode;

    private CommandResult(string code)
    {
        RejectCode = code;
    }

    public bool Ok => RejectCode is null;

    public static CommandResult Reject(string code)
    {
        // A null code would make Ok true and turn the reject into an accept, so it is refused
        // here.
        ArgumentNullException.ThrowIfNull(code);
        return new CommandResult(code);
    }
}

/// <summary>Context for validator readers. Has no effects, no message sending and no write handles.</summary>
public sealed class CommandReadContext
{
    private readonly Simulation _sim;
    private int _depth;
    private int _player;
    private bool _isPreview;
    /// <summary>
    /// Each depth owns one reusable child context. Reset overwrites it for every check, which is
    /// sound only because checks at one level run one after another.
    /// </summary>
    private CommandReadContext? _next;

    public CommandReadContext(Simulation sim)
        : this(sim, 0, 0, false)
    {
    }

    internal CommandReadContext(Simulation sim, int player = 0, int depth = 0, bool isPreview = false)
    {
        _sim = sim;
        _player = player;
        _depth = depth;
        _isPreview = isPreview;
    }

    internal CommandReadContext Reset(int player, int depth, bool isPreview)
    {
        _player = player;
        _depth = depth;
        _isPreview = isPreview;
        return this;
    }

    /// <summary>Issuing player of the command that owns this validation chain.</summary>
    public int Player => _player;

    /// <summary>True for previews and follow-up checks: the read side is fully shared with
    /// the real read, so this flag is the only feasibility marker.
    /// Execute never receives a read context.</summary>
    public bool IsPreview => _isPreview;

    public long Tick => _sim.Tick;
    public DefDb Defs => _sim.Defs;

    public TView View<TView>() where TView : class => _sim.Registry.GetView<TView>();

    public bool IsAlive(EntityId id) => _sim.Entities.IsAlive(id);

    /// <summary>Validate a follow-up as a feasibility check, mirroring
    /// <see cref="CommandContext.Issue"/>'s ownership stamping.</summary>
    public CommandResult Check(Command followUp)
    {
        // The top-level context is at depth 0, so follow-up checks reach depth MaxFollowUpDepth.
        // One level deeper throws instead of rejecting.
        if (_depth >= CommandContext.MaxFollowUpDepth)
        {
            throw new InvalidOperationException(
                $"follow-up check depth above {CommandContext.MaxFollowUpDepth} (cycle between validators?)");
        }

        // The follow-up always runs as the chain's player, whatever Player it carried. The
        // with-expression leaves the caller's record unchanged.
        var stamped = followUp.Player == Player ? followUp : followUp with { Player = Player };
        var reg = _sim.CommandRegistrationFor(stamped);
        var ctx = (_next ??= new CommandReadContext(_sim)).Reset(Player, _depth + 1, true);

        return reg.Validate(ctx, stamped);
    }
}

/// <summary>Write-phase context. Module declaration decides what can be reached; errors
/// remain deterministic outcomes of queued commands.</summary>
public sealed class CommandContext
{
    /// <summary>Follow-up depth allowed below one top-level command. Shared with validator checks.</summary>
    public const int MaxFollowUpDepth = 4;

    public const string FollowUpOnlyCode = "kernel.follow-up-only";

    private readonly Simulation _sim;
    private ModuleRegistration _owner;
    private int _player;
    private uint _salt;
    private int _issued;
    private long _sequence;
    private int _depth;
    private CommandContext? _next;
    private CommandReadContext? _nextRead;

    internal CommandContext(Simulation sim, ModuleRegistration owner, long sequence, int player = 0)
        : this(sim, owner, sequence, player, 0, TopLevelSalt(sequence))
    {
    }

    private CommandContext(Simulation sim, ModuleRegistration owner, long sequence, int player, int depth,
        uint salt)
    {
        _sim = sim;
        _owner = owner;
        _player = player;
        _sequence = sequence;
        _depth = depth;
        _salt = salt;
    }

    /// <summary>
    /// Multiply binds tighter than xor, and the cast keeps only the low 32 bits of sequence.
    /// Example: sequence 0 gives 0x434D4453, and sequence 1 gives 0x434D4453 ^ 0x9E3779B9.
    /// </summary>
    private static uint TopLevelSalt(long sequence) =>
        0x43_4D_44_53u ^ (uint)sequence * 0x9E37_79B9u;

    internal CommandContext ResetTopLevel(ModuleRegistration owner, long sequence, int player) =>
        Reset(owner, sequence, player, 0, TopLevelSalt(sequence));

    private CommandContext Reset(ModuleRegistration owner, long sequence, int player, int depth, uint salt)
    {
        _owner = owner;
        _player = player;
        _sequence = sequence;
        _depth = depth;
        _salt = salt;
        // Issue indices restart each time a context is reused, so a child's indices depend only on
        // its position within this one execution.
        _issued = 0;
        return this;
    }

    public long Tick => _sim.Tick;
    public long Sequence => _sequence;
    public int Depth => _depth;
    /// <summary>Command RNG: issuing module, tick, top-level command and issue index.</summary>
    public ModuleRng Rng => new(_sim.Seed, _owner.NumericId, _sim.Tick, _salt);

    public CommandResult Issue(Command followUp)
    {
        // Same limit as the validator side: depth 0 can issue down to depth MaxFollowUpDepth, and
        // issuing beyond that throws.
        if (Depth >= MaxFollowUpDepth)
        {
            throw new InvalidOperationException(
                $"follow-up depth above {MaxFollowUpDepth} (cycle between command executors?)");
        }

        var reg = _sim.CommandRegistrationFor(followUp);
        // The index is taken before validation, so a rejected follow-up still uses up its
        // position. Later siblings keep the same seeds whether it is accepted or not.
        var issueIndex = _issued++;
        var stamped = followUp.Player == _player ? followUp : followUp with { Player = _player };
        // Real validation runs at the child's depth with isPreview false, so nested Check calls
        // count from there.
        var read = (_nextRead ??= new CommandReadContext(_sim)).Reset(_player, Depth + 1, isPreview: false);
        var accepted = reg.Validate(read, stamped);
        if (!accepted.Ok)
        {
            return accepted;
        }

        // Child seed from the PARENT's salt + issue index, independent of its issue
        // count, so adding or removing draws here (or siblings' draws) never
        // re-randomises unrelated parts of the simulation.
        var salt = 0x46_4C_55_50u ^ _salt * 0x85EBCA77u ^ (uint)((issueIndex + 1) * unchecked((int)0x9E3779B9));
        // The child context is reused for every sibling and reset to the follow-up's owning
        // module. A nested Issue uses the child's own _next, so levels never overwrite each other.
        var childContext = _next ??= new CommandContext(_sim, reg.Owner, Sequence, _player, Depth + 1, salt);
        reg.Execute(childContext.Reset(reg.Owner, Sequence, _player, Depth + 1, salt), stamped);
        // Returns the validation result only. Execute effects are not reflected.
        return accepted;
    }

    public EntityRegistry Entities => _sim.Entities;

    public DefDb Defs => _sim.Defs;

    public TView View<TView>() where TView : class => _sim.Registry.GetView<TView>();

    /// <summary>
    /// Only the current owner's tables are reachable, so inside a follow-up this is the registering
    /// module's table, not the issuer's.
    /// </summary>
    public T Table<T>() where T : class =>
        _owner.GetOwnTable<T>() ?? throw new UndeclaredAccessException(
            $"module '{_owner.Id}' does not own table {typeof(T).Name}");

    public void Send<TMsg>(EntityId entity, in TMsg message) where TMsg : struct =>
        _sim.Messages.Send(-1, entity, in message);

    public void CancelPendingCommandMessages<TMsg>(EntityId recipient) where TMsg : struct =>
        _sim.Messages.CancelPendingCommandMessages<TMsg>(recipient);

    public void ScheduleTimer(long dueTick, EntityId entity, int kind)
    {
        // The current tick is rejected too. A timer must be strictly later.
        if (dueTick <= _sim.Tick)
        {
            throw new ArgumentOutOfRangeException(nameof(dueTick), "timers must be due in a later tick");
        }

        _sim.Timers.Schedule(dueTick, entity, _owner.NumericId, kind);
    }
}

/// <summary>Outcome of one queued command.</summary>
public readonly record struct CommandOutcome(
    long Sequence, string TypeId, int Player, string? RejectCode)
{
    public bool Accepted => RejectCode is null;
}

/// <summary>Per-command-type codec record handed up from a module registration.</summary>
internal sealed class CommandRegistration
{
    public required string TypeId { get; init; }
    public required Type ClrType { get; init; }
    public required ModuleRegistration Owner { get; init; }
    public required Func<CommandReadContext, Command, CommandResult> Validate { get; init; }
    public required Action<CommandContext, Command> Execute { get; init; }
    public required Action<SimWriter, Command> Encode { get; init; }
    public required DecodeFn Decode { get; init; }

    /// <summary>Follow-up-only: queuing this at top level is rejected kernel-side, not by a validator.</summary>
    public bool FollowUpOnly { get; init; }

    public delegate Command DecodeFn(ref SimReader r);
}

/// <summary>
/// Serialises queued commands by registered type (recording the issuing player).
/// Producers and consumers MUST share an identically assembled <see cref="SimRegistry"/>.
/// </summary>
public sealed class CommandCodec
{
    private readonly Dictionary<Type, CommandRegistration> _byType;
    private readonly Dictionary<string, CommandRegistration> _byId;
    private readonly string[] _typeIds;

    internal CommandCodec(Dictionary<Type, CommandRegistration> byType, Dictionary<string, CommandRegistration> byId)
    {
        _byType = byType;
        _byId = byId;
        _typeIds = new string[byId.Count];
        byId.Keys.CopyTo(_typeIds, 0);
        // Sorting makes TypeIds independent of dictionary enumeration order and culture.
        Array.Sort(_typeIds, StringComparer.Ordinal); // ordinal, not culture-specific
    }

    /// <summary>Codec over the assembled registry; must match the sim's (same modules).</summary>
    public static CommandCodec Of(ModuleSet modules, DefDb? defs = null)
    {
        var registry = SimRegistry.Build(modules, defs ?? DefDb.Empty);
        return new CommandCodec(registry.CommandsByType, registry.CommandsById);
    }

    /// <summary>Registered command type ids in ordinal (ascending) order.</summary>
    public IReadOnlyList<string> TypeIds => _typeIds;

    public string TypeIdOf(Command c) => Registration(c).TypeId;

    /// <summary>The payload bytes only (wire frames carry type id and player separately).</summary>
    public void WritePayload(SimWriter w, Command c) => Registration(c).Encode(w, c);

    public Command ReadPayload(string typeId, ReadOnlySpan<byte> payload, int player)
    {
        if (!_byId.TryGetValue(typeId, out var reg))
        {
            throw new SimFormatException($"unknown command type '{typeId}'");
        }

        var r = new SimReader(payload);
        var command = reg.Decode(ref r);
        // Decode must consume the payload exactly. Leftover bytes are a format error.
        if (!r.End)
        {
            throw new SimFormatException($"trailing bytes in a '{typeId}' payload");
        }

        // Rejects a decoder that returns a different command type than the one registered.
        if (command.GetType() != reg.ClrType)
        {
            throw new SimFormatException($"'{typeId}' decoded to {command.GetType().Name}");
        }

        // The frame's player always wins over whatever the payload encoded.
        return command.Player == player ? command : command with { Player = player };
    }

    private CommandRegistration Registration(Command c)
    {
        if (!_byType.TryGetValue(c.GetType(), out var reg))
        {
            throw new InvalidOperationException(
                $"command type {c.GetType().Name} is not registered by any module");
        }

        return reg;
    }

    /// <summary>
    /// Frame layout: type id string, player as int32, then the encoded payload as one byte block.
    /// </summary>
    public void Write(SimWriter w, Command c)
    {
        if (!_byType.TryGetValue(c.GetType(), out var reg))
        {
            throw new InvalidOperationException(
                $"command type {c.GetType().Name} is not registered by any module");
        }

        w.WriteString(reg.TypeId);
        w.WriteInt32(c.Player);
        var payload = new SimWriter(256);
        reg.Encode(payload, c);
        w.WriteBytes(payload.Span);
    }

    /// <summary>
    /// Reads the layout written by Write. The player from the frame is always applied to the
    /// decoded command.
    /// </summary>
    public Command Read(ref SimReader r)
    {
        var typeId = r.ReadString();
        var player = r.ReadInt32();
        var payload = r.ReadBytes();
        if (!_byId.TryGetValue(typeId, out var reg))
        {
            throw new SimFormatException($"unknown command type '{typeId}'");
        }

        var inner = new SimReader(payload);
        return reg.Decode(ref inner) with { Player = player };
    }
}
