namespace Obririx.Sim.Kernel;

/// <summary>
/// Module identity and version, distinct from the save format version on
/// SaveMigration. DependsOn is informational.
/// </summary>
public sealed record ModuleManifest(
    string Id,
    int Version,
    IReadOnlyList<string> DependsOn)
{
    /// <summary>
    /// Manifest with no declared dependencies.
    /// </summary>
    public ModuleManifest(string id, int version) : this(id, version, Array.Empty<string>()) { }
}
