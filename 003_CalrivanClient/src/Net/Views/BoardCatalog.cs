using System;
using System.Collections.Generic;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>The client's read of the notice boards the loaded packs
/// authored: a catalog read once at boot from the same content the server
/// runs, so the world map's board pins carry a name and a centre while the
/// server keeps the board registry (QuestCatalog.Boards). It also maps
/// authored NPC ids to their names.</summary>
public sealed class BoardCatalog
{
    private readonly Dictionary<uint, NoticeBoardDef> _byHash = new();
    private readonly Dictionary<uint, string> _npcNames = new();

    public BoardCatalog(IEnumerable<NoticeBoardDef> boards, IEnumerable<NpcDef> npcs)
    {
        var list = new List<NoticeBoardDef>();
        // On a duplicate hash the dictionary keeps the last board while the list keeps both.
        // Boards can then hold an entry that TryGet does not return.
        foreach (var b in boards) { _byHash[b.Hash] = b; list.Add(b); }
        Boards = list;
        // On a duplicate NPC hash, the last name wins.
        foreach (var n in npcs) _npcNames[n.Hash] = n.Name;
    }

    /// <summary>The shipped catalog (honouring HG_PACKS), loaded once on
    /// first use. A broken pack degrades the map labels, never the boot: it
    /// logs and falls back to <see cref="Empty"/>.</summary>
    public static BoardCatalog Shipped => s_shipped.Value;

    /// <summary>
    /// Lazy runs this factory once. Its result, including Empty after a failure, stays for the life
    /// of the process.
    /// </summary>
    private static readonly System.Lazy<BoardCatalog> s_shipped = new(() =>
    {
        try
        {
            string packs = Environment.GetEnvironmentVariable("HG_PACKS");
            var db = string.IsNullOrEmpty(packs) ? Calrivan.World.HgContent.Shipped
                : Calrivan.World.HgContent.Load(packs);
            return new BoardCatalog(QuestCatalog.Boards(db), Calrivan.World.HgContent.Npcs(db));
        }
        catch (Exception e) when (e is System.IO.IOException or FormatException or Obririx.Sim.Kernel.SimFormatException)
        {
            Godot.GD.PushWarning($"board catalog: {e.Message}");
            // Empty is initialised below this field, but Lazy defers the factory until first use,
            // so Empty is already set by then.
            return Empty;
        }
    });

    /// <summary>No boards, no NPC names — the inert default for callers that
    /// pass no catalog.</summary>
    public static BoardCatalog Empty { get; } = new(Array.Empty<NoticeBoardDef>(), Array.Empty<NpcDef>());

    /// <summary>Every pack-authored board, in def order — the points the
    /// world map draws.</summary>
    public IReadOnlyList<NoticeBoardDef> Boards { get; }

    /// <summary>The named board at a board-id hash, if any (the server's
    /// lookup — quest.signed bodies name a board by hash).</summary>
    public bool TryGet(uint hash, out NoticeBoardDef board) => _byHash.TryGetValue(hash, out board);

    /// <summary>The NPC's proper name at an authored NPC id; "npc.unknown"
    /// for a null or unauthored id.</summary>
    public string NpcName(string id)
        => id != null && _npcNames.TryGetValue(ContentId.Hash(id), out string n) ? n : "npc.unknown";

    /// <summary>The board whose centre is nearest a millimetre point, within
    /// <paramref name="reachMm"/> of it; null when none is.</summary>
    public NoticeBoardDef Near(int x, int y, int reachMm)
    {
        NoticeBoardDef best = null;
        // The +1 lets a board exactly reachMm away pass the strict < test. The squares are long
        // because reachMm 50,000 gives 2.5e9, which is past int range.
        long bestSq = (long)reachMm * reachMm + 1; // within reach, edge included
        foreach (var b in Boards)
        {
            long dx = b.X - x, dy = b.Y - y, sq = dx * dx + dy * dy;
            // The comparison is strict, so on equal distances the earlier board in def order wins.
            if (sq < bestSq) { bestSq = sq; best = b; }
        }
        return best;
    }

    /// <summary>A board's name as a loc key: "board." followed by the board
    /// id with each ':' turned into '.'.</summary>
    public static string NameKey(string boardId) => "board." + boardId.Replace(':', '.');
}
