namespace Obririx.Sim.Kernel;

/// <summary>
/// Wiring handle for one registered system. The module author's signature
/// (chunk 5) declares, per system, which tables it reads and writes — the
/// ownership scheduler builds the DAG from these declarations and runs disjoint
/// systems in parallel.
/// </summary>
public interface ISystemBuilder
{
    // -- table access declarations (read side restricted to Pre by the runner) --
    ISystemBuilder Reads<T>() where T : class;
    /// <summary>
    /// The scheduler builds its DAG from these declarations. Two systems writing the same table are
    /// not disjoint, so they will not run in parallel.
    /// </summary>
    ISystemBuilder Writes<T>() where T : class;

    // -- explicit edges (all valid ones derive from Reads/Writes) --
    ISystemBuilder Before(string qualifiedSystemId);
    /// <summary>
    /// Use an explicit edge only for an ordering that Reads/Writes cannot express. The id must be
    /// qualified.
    /// </summary>
    ISystemBuilder After(string qualifiedSystemId);

    /// <summary>Explicit RNG salt. Required for any system that calls ctx.Rng.</summary>
    ISystemBuilder RngSalt(uint salt);
}
