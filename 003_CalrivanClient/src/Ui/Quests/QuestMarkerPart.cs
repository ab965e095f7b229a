using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Quests.Model;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Quests;

/// <summary>
/// O espelho visível de "quem tem missão" em três superfícies:
///
///   - sobre o NPC no mundo (NpcView.SetMark),
///   - no minimapa (Minimap.QuestMarks),
///   - no mapa da região aberto (QuestMarks do Canvas), uma marca por célula.
///
/// O cálculo é QuestMarks.For; o recálculo só corre quando muda a versão das
/// missões, da mochila ou dos fakes.
/// </summary>
public sealed class QuestMarkerPart : ILaunchPart
{
    public string Id => "ui.questmarks";
    public int Order => 946;

    /// Os FAKES das missões: o Tick lê este campo; FakeVersion indica que mudou.
    public Dictionary<uint, QuestRowEntry>? FakeRows { get; set; }
    public int FakeVersion { get; set; }

    /// As marcas por npc id, como o último recálculo as deixou.
    public IReadOnlyDictionary<string, QuestMarkKind> Marks => _marks;

    /// O estado legível: `npc=marca` ordenado por id, `~` para missão em
    /// curso, vazio = sem marca.
    public string StateText()
    {
        // Ordinal sort keeps the text identical for the same marks.
        var ids = new List<string>(_marks.Keys);
        ids.Sort(StringComparer.Ordinal);
        var sb = new System.Text.StringBuilder();
        foreach (var id in ids)
            sb.Append(sb.Length > 0 ? " " : "").Append(id).Append('=')
              .Append(_marks[id] == QuestMarkKind.Progress ? "~" : QuestMarkLook.Glyph(_marks[id]));
        return sb.ToString();
    }

    public void Attach(ClientContext context)
    {
        // Só quando se joga: as marcas são UI de jogo.
        if (!context.Played) return;
        _context = context;
        _host = context.Service<NetSimHost>();
        _holder = new QuestLogHolder(Tick)
        {
            Name = "QuestMarkHolder",
            State = StateText
        };
        context.ScreenRoot.AddChild(_holder);
        context.Provide(this);
    }

    public void Detach()
    {
        // The holder may already have been freed along with the screen root.
        if (_holder is not null && GodotObject.IsInstanceValid(_holder))
            _holder.QueueFree();
        _holder = null;
        _context = null;
    }

    private ClientContext? _context;
    private NetSimHost? _host;
    private Node? _holder;

    /// <summary>
    /// Starting at -1 forces the first Tick to recompute, even when there is no client and all
    /// counts read 0.
    /// </summary>
    private long _seenQuests = -1;
    private int _seenBag = -1;
    private int _seenFake = -1;

    // as marcas por npc id (o RECÁLCULO só dispara à mudança de versão/fake).
    private Dictionary<string, QuestMarkKind> _marks = new(StringComparer.Ordinal);

    // Os pins do minimapa: a mesma instância nas mãos do leitor; Clear+Add.
    private readonly List<MinimapQuestMark> _mapMarks = [];

    /// As mesmas marcas por célula no mapa da região; cache que o recálculo
    /// apaga.
    private List<MinimapQuestMark>? _regionMarks;

    public void Tick()
    {
        if (_context is null) return;
        GameClient? client = _host?.Client;
        long q = client?.QuestReceived ?? 0;
        int b = client?.BagUpdates ?? 0;
        // A recompute runs only when a version changes. Otherwise every frame reuses the last
        // marks.
        if (q != _seenQuests || b != _seenBag || FakeVersion != _seenFake)
            Recompute(client, q, b);

        // O NPC no mundo: a marca sobre a cabeça.
        if (_context.Service<NetWorldView>() is { } view)
        {
            foreach (var v in view.NpcViews)
            {
                // NPCs without a Def or an entry get None, which clears a mark shown before.
                var kind = v.Def is { } d && _marks.TryGetValue(d.Id, out var k)
                    ? k : QuestMarkKind.None;
                v.SetMark(QuestMarkLook.Glyph(kind), QuestMarkLook.WorldInk(kind));
            }
        }

        // O minimapa: os pins da lista.
        if (_context.Service<MinimapPart>()?.Map is { } map)
            map.QuestMarks = _mapMarks;

        // O mapa da região, ABERTO: as mesmas marcas, presas à célula.
        if (_context.Service<RegionMapPart>() is { } region && region.Screen is { } screen)
        {
            // Rebuilt only after Recompute nulls the cache.
            _regionMarks ??= RegionMarks(region);
            screen.Canvas.QuestSpace = region.Space;
            screen.Canvas.QuestMarks = _regionMarks;
        }
    }

    private void Recompute(GameClient? client, long quests, int bag)
    {
        _seenQuests = quests;
        _seenBag = bag;
        _seenFake = FakeVersion;
        // Fake rows win over the server's. Server rows count only once a quest message has
        // arrived; otherwise there are no marks.
        var rows = FakeRows ?? (client is not null && client.QuestReceived > 0
            ? client.Quests : null);
        var log = _context?.Service<QuestLogPart>();

        _marks = rows is null
            ? new Dictionary<string, QuestMarkKind>(StringComparer.Ordinal)
            : QuestMarks.For(rows, QuestContent.Quests,
                h => log?.BagCount(h) ?? 0, QuestContent.BoardQuests);

        // Cada marca no SEU npc, pela posição do catálogo.
        _mapMarks.Clear();
        foreach (var (id, kind) in _marks)
        {
            // Ids missing from the catalog have no position. They stay off both maps but still
            // mark the NPC in the world.
            if (Calrivan.Client.Net.Views.NpcCatalog.Shipped.TryGet(
                    ContentId.Hash(id), out var def))
                _mapMarks.Add(new MinimapQuestMark(
                    new MapBody(def.X, def.Y, id), QuestMarkLook.Glyph(kind),
                    QuestMarkLook.Ink(kind), (byte)kind));
        }
        // Ascending rank, where Rank is the kind's byte value, so higher kinds come last.
        _mapMarks.Sort((a, b) => a.Rank.CompareTo(b.Rank));
        _regionMarks = null; // a forma mudou: o cache sai atrás
    }

    /// Uma marca por célula (grão de 1/4): a de maior rank vence.
    private List<MinimapQuestMark> RegionMarks(RegionMapPart region)
    {
        var byCell = new Dictionary<Godot.Vector2I, MinimapQuestMark>();
        foreach (var m in _mapMarks)
        {
            var cell = region.Space.CellOf(m.Body.X, m.Body.Y);
            // Quarter-cell grain. For example, cell (2.1, 3.0) times 4 is (8.4, 12), which rounds
            // to key (8, 12).
            var k = new Godot.Vector2I(Godot.Mathf.RoundToInt(cell.X * 4),
                                       Godot.Mathf.RoundToInt(cell.Y * 4));
            // Only a strictly higher rank replaces the mark. On a tie the first one kept stays.
            if (!byCell.TryGetValue(k, out var cur) || cur.Rank < m.Rank)
                byCell[k] = m;
        }
        return [.. byCell.Values];
    }
}
