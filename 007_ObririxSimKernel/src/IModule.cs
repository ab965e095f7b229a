namespace Obririx.Sim.Kernel;

/// <summary>
/// A gameplay module: compiled content that registers schema and systems with the
/// runner at world-build time. See docs/design/10-workspace-and-scaffolding.md §2.
///
/// Layout contract — the scaffold (chunk 9) and later the generator (chunk 11) create and
/// expect exactly this:
///   packs/&lt;id&gt;/Module.cs   implements IModule, namespace Obririx.Packs.&lt;Id&gt;
///   packs/&lt;id&gt;/Defs.cs     IDef structs + Catalog (chunk 4)
///   packs/&lt;id&gt;/Systems.cs  one static class per system, `Run(SystemContext ctx)`
///
/// <see cref="Manifest"/> is the build order: a module may only addref modules that
/// appear earlier in it. Content with no systems of its own still implements this.
/// </summary>
public interface IModule
{
    /// <summary>
    /// The manifest fixes build order. A module may only reference modules listed earlier, so a new
    /// dependency must also appear earlier in this manifest.
    /// </summary>
    ModuleManifest Manifest { get; }
    /// <summary>
    /// This runs at world-build time. Everything the module owns must be registered here, because a
    /// table becomes visible only once the module is in the runner's manifest.
    /// </summary>
    void Build(IModuleBuilder b);
}
