namespace Obririx.Sim.Kernel;

/// <summary>A queued request the resolve phase turns into at most one committed effect per partition.</summary>
public readonly record struct Intent<T>(EntityId Entity, long Order, T Value) where T : struct;

/// <summary>Partition-local intent buffer. The order key bakes in the partition index, so the merged
/// list is identical however many worker threads ran.</summary>
public sealed class IntentWriter<T> where T : struct
{
    private readonly List<Intent<T>> _items = new();
    private long _partitionKey;
    private int _sequence;

    internal List<Intent<T>> Items => _items;

    internal void Reset(int partition)
    {
        _items.Clear();
        // Partition index goes in the high 32 bits and the add sequence in the low 32 bits.
        // Example: partition 2, third Add, gives 0x2_0000_0002.
        _partitionKey = (long)partition << 32;
        _sequence = 0;
    }

    public void Add(EntityId entity, in T intent)
    {
        // The uint cast stops sign extension from overwriting the partition bits. Keys are unique
        // across all writers of one run.
        _items.Add(new Intent<T>(entity, _partitionKey | (uint)_sequence++, intent));
    }
}

/// <summary>
/// Reference partition run: all of a system's intents, ordered by targeted entity and then by the
/// deterministic intent order key.
/// </summary>
public static class Partitions
{
    /// <summary>Default partition size. Changing it changes which worker thread runs which rows but never a
    /// resulting byte; a fixed value keeps that property trivially visible in the code.</summary>
    public const int PartitionSize = 256;

    /// <summary>
    /// Rounds up. Example: 257 rows give 2 partitions, and 0 or negative rows give 0.
    /// </summary>
    public static int CountFor(int rows) => rows <= 0 ? 0 : (rows + PartitionSize - 1) / PartitionSize;

    internal static List<Intent<T>> Run<T>(int rowCount, int workerThreads, PartitionWork<T> work)
        where T : struct
    {
        var partitionCount = CountFor(rowCount);
        var writers = new IntentWriter<T>[partitionCount];
        for (var p = 0; p < partitionCount; p++)
        {
            writers[p] = new IntentWriter<T>();
            writers[p].Reset(p);
        }

        void RunPartition(int p)
        {
            var start = p * PartitionSize;
            // Only the last partition can be short. Example: 600 rows give [0,256), [256,512) and
            // [512,600).
            var end = IntMath.Min(rowCount, start + PartitionSize);
            work(start, end, writers[p]);
        }

        // Each partition writes to its own writer, so running sequentially or in parallel fills
        // identical buffers.
        if (workerThreads <= 1 || partitionCount <= 1)
        {
            for (var p = 0; p < partitionCount; p++)
            {
                RunPartition(p);
            }
        }
        else
        {
            try
            {
                Parallel.For(0, partitionCount, new ParallelOptions
                {
                    MaxDegreeOfParallelism = workerThreads,
                }, RunPartition);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Count > 0)
            {
                // Rethrows the first inner exception unwrapped, with its original stack trace. Any
                // others are dropped.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw();
            }
        }

        var total = 0;
        foreach (var w in writers)
        {
            total += w.Items.Count;
        }

        var merged = new List<Intent<T>>(total);
        foreach (var w in writers)
        {
            merged.AddRange(w.Items);
        }

        // List.Sort is unstable, but (Entity, Order) never ties because Order is unique, so the
        // result is fixed.
        merged.Sort((a, b) =>
        {
            var byEntity = a.Entity.CompareTo(b.Entity);
            return byEntity != 0 ? byEntity : a.Order.CompareTo(b.Order);
        });
        return merged;
    }
}
