using System;

namespace Obririx.Net.Action;

/// Inputs looked up by their 16-bit sequence.
public interface IInputSource<T> where T : unmanaged
{
    /// False for a sequence held no longer — ones the sender's history has
    /// rotated past.
    bool TryGet(ushort seq, out T entry);
}

/// Reads and stamps the sequence an input entry carries.
public interface ISequencedInput<T> where T : unmanaged
{
    static abstract ushort SeqOf(in T entry);

    /// <summary>
    /// Returns the entry with `seq` stamped in.
    /// </summary>
    static abstract T WithSeq(in T entry, ushort seq);
}

/// Dispatch without a delegate seam. Statics must be stateless; mutable state
/// belongs in a `TState`, passed rather than captured.
public interface IPredictionPolicy<TState, TInput, TContext>
    where TState : struct
    where TInput : unmanaged
{
    /// <summary>
    /// Advances `state` in place by one input at `tick`.
    /// </summary>
    static abstract void Step(TContext context, ref TState state, in TInput input, long tick);

    /// <summary>
    /// Whether the predicted state agrees with the server's.
    /// </summary>
    static abstract bool Matches(in TState predicted, in TState server, long nextTick);
}

public enum ReconcileResult : byte
{
    Stale,
    Started,
    Matched,
    Corrected,
    Resynced
}

/// An entity's id and whether a snapshot wrote it.
public interface ISnapshotEntity<T> where T : struct
{
    static abstract uint IdOf(in T entry);

    static abstract bool Updated(in T entry);
}
