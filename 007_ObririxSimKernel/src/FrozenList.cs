namespace Obririx.Sim.Kernel;

/// <summary>Defensive snapshot for a cross-cutting def collection field
/// (equipment types, systems, …; docs/sim-kernel.md §2.10 / §5): an immutable
/// copy, so a module's parser can hand over its own mutable list without the
/// db record being a live alias.</summary>
public static class FrozenList
{
    /// <summary>
    /// Later changes to the source don't show through the returned array, and null stays null.
    /// </summary>
    public static IReadOnlyList<T>? Copy<T>(IReadOnlyList<T>? source) =>
        source is null ? null : Array.AsReadOnly(source.ToArray());
}
