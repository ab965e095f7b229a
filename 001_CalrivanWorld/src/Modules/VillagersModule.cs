using Obririx.Sim.Kernel;
using Calrivan.World.Ports;
using Calrivan.World.Village;

namespace Calrivan.World.Modules;

/// <summary>
/// The village crew's register. It offers its table as <see cref="IVillagersView"/>. Its save section holds the village data's hash, so a load
/// made with other village data is refused.
/// </summary>
internal sealed class VillagersModule : IModule
{
    /// <summary>
    /// Both the save and the load compare against this table's village data, so a load needs the
    /// same village as the save.
    /// </summary>
    public const string Id = "villagers";

    private readonly VillagersTable _t;

    public VillagersModule(VillageData data)
    {
        _t = new VillagersTable(data);
        Manifest = new ModuleManifest(Id, 1, ["zone"]);
    }

    public ModuleManifest Manifest { get; }

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<IVillagersView, VillagersTable>(_t);

        b.SaveSection(1,
            (SimWriter w) => w.WriteUInt64(_t.Data?.SourceHash ?? 0UL),
            (ref SimReader r, int _) =>
            {
                var hash = r.ReadUInt64();
                // With no village data the hash counts as 0 on both sides, so a save made without
                // data loads only without data.
                if (hash != (_t.Data?.SourceHash ?? 0UL))
                    throw new FormatException("village: the save was made with other village data (pass the same village to the load)");
            });
    }
}
