namespace Obririx.Sim.Kernel;

/// <summary>
/// One message in a channel: who sent it and its position in the canonical
/// delivery order.
/// </summary>
public readonly record struct Envelope<T>(
    int ProducerIndex, EntityId Entity, int LocalSequence, T Payload) where T : struct;

/// <summary>
/// Typed deferred messaging. Sends queue by producer;
/// at the phase boundary each channel is ordered by ProducerIndex, then
/// entity, then local sequence — never arrival/registration order — and
/// becomes readable next phase.
/// </summary>
public sealed class MessageBus
{
    private sealed class Channel<T> : IChannel where T : struct
    {
        public readonly List<Envelope<T>> Pending = new();
        public readonly List<Envelope<T>> Readable = new();

        public void Flip()
        {
            if (Pending.Count == 0)
            {
                return;
            }
            // List.Sort is not stable, so the comparator must be a total
            // order: the LocalSequence tiebreak makes the order unique
            // regardless of the sort algorithm.
            Pending.Sort((a, b) =>
            {
                var c = a.ProducerIndex.CompareTo(b.ProducerIndex);
                if (c != 0)
                {
                    return c;
                }
                c = a.Entity.CompareTo(b.Entity);
                return c != 0 ? c : a.LocalSequence.CompareTo(b.LocalSequence);
            });
            // Readable is appended to, not replaced, so messages from earlier boundaries of the
            // same tick stay readable until EndTick.
            Readable.AddRange(Pending);
            Pending.Clear();
        }

        public void Clear()
        {
            Pending.Clear();
            Readable.Clear();
        }
    }

    private interface IChannel
    {
        // the two phase-level (cross-channel) operations stay virtual ON
        // the interface — they run once per phase, not per message
        void Flip();
        void Clear();
    }

    // channels keyed by message type; _ordered keeps creation order for the
    // phase-level operations
    private readonly Dictionary<Type, IChannel> _channels = new();
    private readonly List<IChannel> _ordered = new();
    private int[] _localSequence = new int[8];

    private Channel<T> Get<T>() where T : struct
    {
        if (!_channels.TryGetValue(typeof(T), out var c))
        {
            c = new Channel<T>();
            _channels.Add(typeof(T), c);
            _ordered.Add(c);
        }
        return (Channel<T>)c;
    }

    // `in T` avoids copying a large struct per send; the local sequence is an
    // array indexed by producer+1.
    internal void Send<T>(int producerRank, EntityId entity, in T message) where T : struct
    {
        // Offset by one so the command producer index -1 uses slot 0.
        var index = producerRank + 1;
        if (index >= _localSequence.Length)
        {
            // Grows to at least index + 1, or to double the current size if that is larger.
            Array.Resize(ref _localSequence, IntMath.Max(index + 1, _localSequence.Length * 2));
        }
        // There is one counter per producer, shared by all channels, so a channel's sequences may
        // skip values. Only their relative order matters.
        Get<T>().Pending.Add(new Envelope<T>(producerRank, entity, _localSequence[index]++, message));
    }

    // removes pending (not yet flipped) messages sent under producer index -1
    // for the given entity
    internal void CancelPendingCommandMessages<T>(EntityId recipient) where T : struct
    {
        if (_channels.TryGetValue(typeof(T), out var c))
        {
            var ch = (Channel<T>)c;
            var pending = ch.Pending;
            // In-place compaction keeps the surviving messages in order. Readable messages are
            // untouched, and a type with no channel creates none.
            int write = 0;
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].ProducerIndex != -1 || pending[i].Entity != recipient)
                {
                    pending[write++] = pending[i];
                }
            }
            pending.RemoveRange(write, pending.Count - write);
        }
    }

    // messages flipped at the last phase boundary, in canonical order
    public IReadOnlyList<Envelope<T>> Read<T>() where T : struct => Get<T>().Readable;

    // channels become readable next phase, in canonical order
    internal void PhaseBoundary()
    {
        // _ordered gives a fixed iteration order that does not depend on dictionary enumeration.
        foreach (var c in _ordered)
        {
            c.Flip();
        }
    }

    // unread messages discarded, per channel; local sequences reset
    internal void EndTick()
    {
        foreach (var c in _ordered)
        {
            c.Clear();
        }
        // Each tick numbers messages from 0 again, and the array keeps its grown size.
        Array.Clear(_localSequence);
    }
}
