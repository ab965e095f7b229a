using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The spatial hash: who is in what cell, rebuilt once a tick at the index point.</summary>
public sealed class CellsModule : IModule
{
    public const string Id = "cells";
    private readonly CellTable _t = new();

    public ModuleManifest Manifest { get; } = new(Id, 1, ["bodies"]);

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<ICellView, CellTable>(_t);
        // Runs after bodies/aftermath so cells see each body's final position for the tick.
        b.System("index", Phase.Index, ctx => ctx.Write<CellTable>().Rebuild(ctx.Read<IBodyView>(), ctx.Tick, mark: true))
            .Reads<IBodyView>().Writes<CellTable>().After("bodies/aftermath");
        b.SaveSection(1, w => _t.Write(w), ReadSection, []);
        // re-index after a load, one tick back and without marking players
        b.OnRestored(ctx => _t.Rebuild(ctx.View<IBodyView>(), ctx.Tick - 1, mark: false));
    }

    private void ReadSection(ref SimReader r, int v)
    {
        // Only version 1 is accepted.
        SaveVersions.Check(Id, v, 1, 1);
        _t.Read(ref r);
    }
}
