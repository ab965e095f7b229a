namespace Obririx.Sim.Kernel;

/// <summary>A partition's piece of the body: the half-open entity-row range it owns, and its own
/// <see cref="IntentWriter{T}"/> (writes there stage in deterministic slot order).</summary>
public delegate void PartitionWork<T>(int rowStart, int rowEnd, IntentWriter<T> intents)
    where T : struct;
