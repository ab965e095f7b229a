using System;
using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>The client's read of the people the loaded packs authored and
/// their dialogue trees: read once at boot from the same content the server
/// runs, so a dialogue node, a quest giver's name or an NPC's spot resolves
/// on the client while the server keeps who is spawned.</summary>
public sealed class NpcCatalog
{
    private readonly Dictionary<uint, NpcDef> _byHash = new();
    private readonly Dictionary<string, DialogueDef> _trees = new(StringComparer.Ordinal);
    private readonly List<NpcDef> _npcs = new();

    public NpcCatalog(IEnumerable<NpcDef> npcs, IEnumerable<DialogueDef> trees)
    {
        // On a duplicate hash or tree id, the last one wins.
        foreach (var n in npcs) { _byHash[n.Hash] = n; _npcs.Add(n); }
        foreach (var t in trees) _trees[t.Id] = t;
    }

    /// <summary>The shipped catalog (honouring HG_PACKS), loaded once on
    /// first use. A broken pack degrades names and dialogue, never the boot:
    /// it logs and falls back to an empty catalog.</summary>
    public static NpcCatalog Shipped => s_shipped.Value;

    private static readonly Lazy<NpcCatalog> s_shipped = new(() =>
    {
        try
        {
            string packs = Environment.GetEnvironmentVariable("HG_PACKS");
            var db = string.IsNullOrEmpty(packs) ? Calrivan.World.HgContent.Shipped
                : Calrivan.World.HgContent.Load(packs);
            return new NpcCatalog(Calrivan.World.HgContent.Npcs(db), db.All<DialogueDef>("npcs"));
        }
        catch (Exception e) when (e is System.IO.IOException or FormatException or Obririx.Sim.Kernel.SimFormatException)
        {
            Godot.GD.PushWarning($"npc catalog: {e.Message}");
            return new NpcCatalog(Array.Empty<NpcDef>(), Array.Empty<DialogueDef>());
        }
    });

    /// <summary>The NPC at an authored id hash, if any.</summary>
    public bool TryGet(uint hash, out NpcDef npc) => _byHash.TryGetValue(hash, out npc);

    /// <summary>The dialogue tree an NPC speaks from; null when its tree is not authored.</summary>
    public DialogueDef? TreeOf(NpcDef npc) => _trees.TryGetValue(npc.Dialogue, out var tree) ? tree : null;

    /// <summary>The NPC authored at a millimetre spot, as the wire rounds it (one
    /// <see cref="Quant"/> step either way); null for none.</summary>
    public NpcDef? At(int x, int y)
    {
        const int step = 1000 / Quant.StepsPerMetre + 1;
        foreach (var n in _npcs)
            if (Math.Abs(n.X - x) <= step && Math.Abs(n.Y - y) <= step) return n;
        return null;
    }
}
