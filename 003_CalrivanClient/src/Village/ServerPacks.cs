using System;
using System.IO;
using Godot;
using Obririx.Sim.Kernel;
using Calrivan.World;

namespace Calrivan.Client.Village;

/// <summary>
/// The server's shared content packs, when they sit on disk with the game: the shipped packs
/// (<see cref="HgContent.Shipped"/>), which the rest of the client reads too. Null without them.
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
        try { return HgContent.Shipped; }
        catch (DirectoryNotFoundException) { return null; }
        catch (Exception e) when (e is IOException or FormatException or InvalidOperationException)
        {
            GD.PushWarning($"village: the shared packs did not load ({e.Message})");
            return null;
        }
    }
}
