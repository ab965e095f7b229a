namespace Obririx.Sim.Kernel;

/// <summary>
/// Read-only view of entity liveness. Defs (chunk 4) and presentation read this
/// to answer "is this id current" without reaching into the kernel's storage.
///
/// The kernel owns the real implementation (bumps generation on despawn, frees
/// and recycles the slot). This interface is only the read side.
///
/// Two cost notes for whoever implements it:
///
/// - `IsAlive` is the hot one. It will likely be called millions of times per
///   tick once dependent-ability logic lands, so implementors must make it a
///   single slot-array read, no virtual calls inside the body, no allocation.
///
/// - The interface is `IEntityView` rather than `IEntityRegistry` deliberately:
///   presentation must not be handed write access "for convenience". Only the
///   Obririx.Sim.Kernel assembly holds mutable state.
/// </summary>
public interface IEntityView
{
    /// <summary>
    /// A stale id must report false even after its slot is reused, because the kernel bumps the
    /// generation on despawn. A recycled slot never revives an old reference.
    /// </summary>
    bool IsAlive(EntityId id);
    int AliveCount { get; }
}
