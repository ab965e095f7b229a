using Obririx.Sim.Kernel;

namespace Kernel.Tests;

public sealed class PackSessionTests
{
    [Fact]
    public void A_pack_session_loads_the_module_of_the_assembly_its_pack_names()
    {
        // A packs root with one pack naming the probe assembly, which the build puts beside the tests.
        var packs = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(packs, "probe"));
        File.WriteAllText(Path.Combine(packs, "probe", "pack.json"), """{ "id": "probe", "version": "1", "assembly": "Obririx.Pack.Probe" }""");

        var session = PackSession.Open(packs, AppContext.BaseDirectory, ["probe"]);

        Assert.Equal(["probe"], session.Modules.Ids);
    }
}
