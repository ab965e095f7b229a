using System;
using System.IO;
using Godot;
using Obririx.Sim.Kernel;
using Calrivan.Client.World;
using Calrivan.World;

namespace Calrivan.Client.Village;

/// <summary>
/// The server's shared content packs, when they sit on disk with the game: a <c>packs</c> folder
/// holding <c>base/pack.json</c>, found at or above a data root. Loaded once; null without them.
/// </summary>
public static class ServerPacks
{
    static readonly Lazy<DefDb?> s_packs = new(Find);

    /// <summary>The packs that hold <paramref name="module"/>'s defs, or null when none are on disk.</summary>
    public static DefDb? Load(string module)
    {
        var packs = s_packs.Value;
        if (packs is null) GD.Print($"village: no shared packs on disk, so no {module}");
        return packs;
    }

    static DefDb? Find()
    {
        foreach (var root in CozyKit.DataRoots())
            for (var d = new DirectoryInfo(root); d != null; d = d.Parent)
            {
                var packs = Path.Combine(d.FullName, HgContent.PacksFolder);
                if (!File.Exists(Path.Combine(packs, "base", "pack.json"))) continue;
                try { return HgContent.Load(packs); }
                catch (Exception e) when (e is IOException or FormatException or InvalidOperationException)
                {
                    GD.PushWarning($"village: the shared packs at {packs} did not load ({e.Message})");
                    return null;
                }
            }
        return null;
    }
}
