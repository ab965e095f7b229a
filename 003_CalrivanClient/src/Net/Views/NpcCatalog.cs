using System;
using System.Collections.Generic;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>The client's read of the npcs the loaded packs authored, and their dialogue trees: by
/// def hash, by the place the world stands them, and each one's tree for the dialogue window.</summary>
public sealed class NpcCatalog
{
    /// <summary>How far from where its def stands an npc still counts as that one.</summary>
    public const int PlacedReachMm = 3000;

    private readonly Dictionary<uint, NpcDef> _byHash = new();
    private readonly List<NpcDef> _npcs = new();
    private readonly Dictionary<string, DialogueDef> _trees = new(StringComparer.Ordinal);

    public NpcCatalog(IEnumerable<NpcDef> npcs, IEnumerable<DialogueDef> trees)
    {
        foreach (var n in npcs) { _byHash[n.Hash] = n; _npcs.Add(n); }
        foreach (var t in trees) _trees[t.Id] = t;
    }

    /// <summary>The shipped catalog, loaded once on first use; a broken pack logs and leaves it empty.</summary>
    public static NpcCatalog Shipped => s_shipped.Value;

    private static readonly Lazy<NpcCatalog> s_shipped = new(() =>
    {
        try
        {
            var db = Calrivan.World.HgContent.Shipped;
            return new NpcCatalog(Calrivan.World.HgContent.Npcs(db), db.All<DialogueDef>(NpcDef.Module));
        }
        catch (Exception e) when (e is System.IO.IOException or FormatException or Obririx.Sim.Kernel.SimFormatException)
        {
            Godot.GD.PushWarning($"npc catalog: {e.Message}");
            return new NpcCatalog(Array.Empty<NpcDef>(), Array.Empty<DialogueDef>());
        }
    });

    public bool TryGet(uint hash, out NpcDef? def) => _byHash.TryGetValue(hash, out def);

    /// <summary>The npc the packs stand nearest a millimetre point, within <see cref="PlacedReachMm"/>; null when none.</summary>
    public NpcDef? At(int x, int y)
    {
        NpcDef? best = null;
        long bestSq = (long)PlacedReachMm * PlacedReachMm + 1;
        foreach (var n in _npcs)
        {
            long dx = n.X - x, dy = n.Y - y, sq = dx * dx + dy * dy;
            if (sq < bestSq) { bestSq = sq; best = n; }
        }
        return best;
    }

    /// <summary>The npc's dialogue tree, or null when its packs hold none by that name.</summary>
    public DialogueDef? TreeOf(NpcDef npc) => _trees.TryGetValue(npc.Dialogue, out var tree) ? tree : null;
}
