using Obririx.Sim.Kernel;

[assembly: SimModule(typeof(Obririx.Pack.Probe.ProbeModule))]

namespace Obririx.Pack.Probe;

/// <summary>Test-only: a pack's module with nothing to build.</summary>
public sealed class ProbeModule : IModule
{
    public ModuleManifest Manifest { get; } = new("probe", 1);

    public void Build(IModuleBuilder b) { }
}
