using System;

namespace Obririx.Net.Action;

/// Records the predicted state per sequence. `ReconciledAck` bounds each
/// forward replay.
public sealed class Predictor<TState, TInput, TContext, TPolicy>
    where TState : struct
    where TInput : unmanaged
    where TPolicy : IPredictionPolicy<TState, TInput, TContext>
{
    private readonly TState[] _ring;
    private readonly long[] _seq;
    private TState _now;

    /// Highest acked sequence that forward resimulation has reconciled through
    /// (`-1` before the first).
    public long ReconciledAck { get; set; } = -1;

    public Predictor(int size = 256)
    {
        // Any positive size works, since slots come from the full sequence rather than a 16-bit
        // one.
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
        _ring = new TState[size];
        _seq = new long[size];
        // -1 marks an empty slot, so `Holds` is false for a sequence never recorded.
        Array.Fill(_seq, -1L);
    }

    public int Size => _ring.Length;

    /// Whether `_now` holds a live standing prediction (not a replay scratch).
    public bool HasPrediction { get; private set; }

    /// Total reconciles (every acknowledgement visited).
    public long Reconciles { get; private set; }

    /// Reconciles where the server's state differed from what was predicted.
    public long Mispredictions { get; private set; }

    /// Total predicted-input sequences replayed across forward resimulations.
    public long Replayed { get; private set; }

    /// Drop the standing prediction and forget which sequences were predicted,
    /// so a new run starts clean. The lifetime statistic counters and `Size`
    /// are kept.
    public void Reset()
    {
        HasPrediction = false;
        ReconciledAck = -1;
        Array.Fill(_seq, -1L);
    }

    /// Store the state the prediction made for a sequence, slot taken modulo
    /// `Size` — the newest state for it replaces whatever was there before.
    public void Record(long seq, in TState state)
    {
        // `seq` must be non-negative; a negative one yields a negative index.
        int slot = (int)(seq % _ring.Length);
        _ring[slot] = state;
        _seq[slot] = seq;
    }

    /// <summary>
    /// Checks the stored sequence, since another sequence `Size` apart shares the slot.
    /// </summary>
    public bool Holds(long seq)
        => seq >= 0 && _seq[(int)(seq % _ring.Length)] == seq;

    /// <summary>
    /// Unchecked. Without calling `Holds` first, this may return the state of another sequence
    /// sharing the slot.
    /// </summary>
    public ref TState At(long seq) => ref _ring[(int)(seq % _ring.Length)];

    /// Reconcile from the server's `state` after input `ack`: count a
    /// misprediction when the state recorded for `ack` does not match it, then
    /// step `state` through every held input after `ack` and before `next`,
    /// recording each, and stand on the result. A replay stops at an input the
    /// source no longer holds.
    public TState Replay(TContext context, ref TState state, long ack, long next, IInputSource<TInput> inputs)
    {
        Reconciles++;
        if (Holds(ack) && !TPolicy.Matches(in At(ack), in state, ack + 1)) Mispredictions++;
        // An input's sequence is the tick it runs at.
        for (long seq = ack + 1; seq < next; seq++)
        {
            if (!inputs.TryGet((ushort)seq, out TInput input)) break;
            TPolicy.Step(context, ref state, in input, seq);
            Record(seq, in state);
            Replayed++;
        }
        _now = state;
        HasPrediction = true;
        return state;
    }

    /// The full sequence a 16-bit acknowledgement stands for, unwrapped
    /// around the newest sequence sent (`next - 1`).
    public static long AckOf(ushort ackSeq, long next)
        => Seq16.Unwrap(ackSeq, next - 1);
}
