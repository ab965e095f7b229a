namespace Obririx.Sim.Kernel;

/// <summary>
/// A typed one-way simulation->host fact. The kernel carries them as opaque values, ordered by
/// producer system rank, then publish order (DES-127). Published events live for one tick.
///
/// Contract: immutable value semantics — a record whose payload is never mutated after Publish.
/// </summary>
public abstract record SimEvent;
