using System.Reflection;

namespace Obririx.Sim.Kernel;

/// <summary>
/// One core-plus-<c>--pack</c> simulation surface: the loaded packages'
/// <see cref="DefDb"/> plus the module set discovered under core and those
/// packages, and the scenario of the first selected package.
/// </summary>
/// <remarks>
/// <see cref="Open"/> narrows the manifests to the requested pack ids, loads the
/// assemblies they name from the assembly directory, discovers one module set
/// from them, and loads defs against that set's schemas. The scenario is the
/// one whose pack id is the first requested id, and <see cref="CommandsAt"/>
/// generates its commands.
/// </remarks>
public sealed class PackSession
{
    private PackSession(IReadOnlyList<PackManifest> packs, ModuleSet modules, DefDb defs, ISimScenario? scenario)
    {
        Packs = packs;
        Modules = modules;
        Defs = defs;
        Scenario = scenario;
    }

    /// <summary>The loaded core plus <c>--pack</c> manifests.</summary>
    public IReadOnlyList<PackManifest> Packs { get; }

    /// <summary>
    /// The module set discovered in the loaded assemblies.
    /// </summary>
    public ModuleSet Modules { get; }

    /// <summary>The defs loaded for the selected packs.</summary>
    public DefDb Defs { get; }

    /// <summary>
    /// The selected package's scenario provider, or <c>null</c> when its
    /// assemblies supply none.
    /// </summary>
    public ISimScenario? Scenario { get; }

    /// <summary>
    /// Loads the packages identified by <paramref name="packIds"/>: their manifests
    /// and their assemblies from <paramref name="assemblyDir"/>.
    /// </summary>
    public static PackSession Open(
        string packsRoot,
        string assemblyDir,
        IReadOnlyList<string> packIds,
        Func<string, Assembly>? load = null)
    {
        var selected = ModuleCatalog.PackSet(packsRoot, packIds);
        var assemblies = ModuleCatalog.LoadAssembliesForPacks(assemblyDir, selected, load);
        var modules = ModuleCatalog.Discover(assemblies);
        // Defs are validated against the schemas of the discovered modules, so discovery has to
        // come before this load.
        var defs = DefLoader.Load(selected, Simulation.DefSchemas(modules));
        // Only the first requested id's scenario is used; scenarios from the other selected packs
        // are ignored. When none matches, CommandsAt yields no commands and the run steps with
        // empty input.
        var scenario = ModuleCatalog.Scenarios(assemblies).FirstOrDefault(s => s.PackId == packIds[0]);
        return new PackSession(selected, modules, defs, scenario);
    }

    /// <summary>A blank simulation over this session's module set and defs.</summary>
    public Simulation NewSim(SimConfig config, ulong seed) =>
        Simulation.New(config, Modules, Defs, seed);

    /// <summary>The command-generating package's commands at <paramref name="tick"/> (empty when it supplies no scenario).</summary>
    public IReadOnlyList<Command> CommandsAt(long tick, ScenarioParams p) =>
        Scenario?.CommandsAt(tick, p, Defs) ?? Array.Empty<Command>();

    /// <summary>
    /// Runs the selected package's scenario until <paramref name="ticks"/>
    /// and returns the final <see cref="Simulation.StateHash"/>.
    /// </summary>
    /// <remarks>
    /// <paramref name="agents"/> is passed to the scenario as its <see cref="ScenarioParams"/>.
    /// </remarks>
    public static ulong RunToHash(
        string packsRoot, string assemblyDir, string packId,
        int agents, long ticks, ulong seed, Func<string, Assembly>? load = null)
    {
        // A single id, so the scenario run is that pack's own.
        var session = Open(packsRoot, assemblyDir, new[] { packId }, load);
        var sim = session.NewSim(SimConfig.Default, seed);
        var p = new ScenarioParams(agents);
        // Commands are generated for the tick about to be stepped. If ticks is at or below the new
        // simulation's Tick, no step runs and the hash is that of the blank simulation.
        while (sim.Tick < ticks)
            sim.Step(session.CommandsAt(sim.Tick, p).ToArray());
        return sim.StateHash();
    }
}
