using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Quests.Model;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Quests;

/// <summary>
/// The quest log on the client: a window, the book beside it, and the dynamic screen node that
/// keeps the two in step. Attaches behind <c>Context.Played</c> because it reads the live
/// <see cref="NetSimHost"/> snapshot.
/// </summary>
public sealed class QuestLogPart : ILaunchPart
{
    private WindowController? _windows;
    private ILocalizer? _text;
    private WindowHotkeys? _keys;
    private NetSimHost? _host;
    private ClientContext? _context;
    private Node? _holder;

    public string Id => "ui.quests";
    public int Order => 942;

    public QuestLogWindow? Window { get; private set; }

    /// <summary>What an Abandon press sends; <c>null</c> in the port suite.</summary>
    public IQuestSink? Sink { get; set; }

    /// <summary>Inject rows and offer stubs for the port suite; <c>null</c> to read the snapshot.</summary>
    public Dictionary<uint, QuestRowEntry>? FakeRows { get; set; }

    public Func<uint, int>? FakeBag { get; set; }

    /// <summary>Abandons sent this run, for the port suite.</summary>
    public int Abandons { get; private set; }

    /// <summary>Map hand-offs this run, so a suite can see Map opened rather than nothing.</summary>
    public int MapOpens { get; private set; }

    public void Attach(ClientContext context)
    {
        // The part reads the live NetSimHost snapshot, so it attaches only in a played context.
        if (!context.Played) return;
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        _keys = context.Service<WindowHotkeys>();
        // Without a window controller or localizer nothing is bound, and Toggle and Refresh stay
        // inert.
        if (_windows is null || _text is null) return;
        _context = context;
        _host = context.Service<NetSimHost>();
        // A network sink replaces an injected one only when a host exists.
        if (_host is not null) Sink = new ClientSink(_host);
        _holder = new QuestLogHolder(Tick) { Name = "QuestLogHolder", State = StateText };
        context.ScreenRoot.AddChild(_holder);
        _keys?.Bind("interfaceQuests", Toggle);
        context.Service<PauseMenu>()?.AddEntry("Quests", _text.Get("ui.quests.title"), () => { context.Service<PauseMenu>()?.Close(); Toggle(); });
        context.Provide(this);
    }

    public void Detach()
    {
        _keys?.Unbind("interfaceQuests");
        Window?.Frame?.Close();
        Window = null;
        // The screen root may already have freed the holder.
        if (_holder is not null && GodotObject.IsInstanceValid(_holder)) _holder.QueueFree();
        _holder = null;
        _windows = null;
    }

    /// <summary>What the game last received of this character's quests, or the injected rows.</summary>
    public IReadOnlyDictionary<uint, QuestRowEntry> Rows =>
        FakeRows ?? _host?.Client?.Quests ?? new Dictionary<uint, QuestRowEntry>();

    /// <summary>Window state, abandons and map opens sent this run, and the tracked quests, for the port suite.</summary>
    public string StateText()
    {
        var open = new List<string>();
        // Tracked hashes are mapped back to quest ids; "-" stands for none.
        foreach (var hash in Book.Tracked(Rows))
            foreach (var def in Book.Defs) if (def.Hash == hash) open.Add(def.Id);
        var tracked = open.Count > 0 ? string.Join(",", open) : "-";
        return $"open={(Window?.Frame?.IsOpen == true ? 1 : 0)} abandons={Abandons} maps={MapOpens} tracked={tracked} {Window?.StateText()}";
    }

    public void Toggle()
    {
        if (_windows is null || _text is null) return;
        if (Window?.Frame?.IsOpen == true) { Window.Frame.Close(); return; }
        var window = new QuestLogWindow(_text);
        window.TrackPressed += (hash, on) => { if (on) Book.Track(hash); else Book.Untrack(hash); };
        window.MapPressed += hash =>
        {
            // Map tracks the quest unless it is already the first tracked one, which LineQuest
            // reports.
            if (LineQuest(Rows) != hash) Book.Track(hash);
            MapOpens++;
            _context?.Service<RegionMapPart>()?.Open();
        };
        window.AbandonPressed += hash =>
        {
            var index = Book.IndexOf(hash);
            // Abandons counts only sends the sink accepts; an unknown hash or a missing sink sends
            // nothing.
            if (index >= 0 && Sink?.Abandon(index) == true) Abandons++;
        };
        Window = window;
        _seen = -1;
        Refresh();
        // A late close of an older window must not clear a newer one.
        _windows.SpawnContent(window, null, true).Closing += () => { if (Window == window) Window = null; };
    }

    public void Tick()
    {
        var frame = Window?.Frame;
        if (frame is null || !frame.IsOpen) return;
        // With injected rows there is no receive counter, so only a change in Book.Version
        // redraws.
        var seen = FakeRows is null ? _host?.Client?.QuestReceived ?? 0 : _seen;
        // The redraw is skipped until quest data arrives or tracking changes.
        if (seen == _seen && _version == Book.Version) return;
        Refresh();
    }

    public void Refresh()
    {
        if (Window is null || _text is null) return;
        _seen = _host?.Client?.QuestReceived ?? 0;
        _version = Book.Version;
        var rows = Rows;
        var tracked = Book.Tracked(rows);
        // The tracked set is taken once per refresh, so the predicate matches the rows drawn.
        Window.Show(Book.Entries(rows, Text(_text)), hash => tracked.Contains(hash));
    }

    /// <summary>The quest Map shows: the first tracked one, if any.</summary>
    public uint? LineQuest(IReadOnlyDictionary<uint, QuestRowEntry> rows)
    {
        var tracked = Book.Tracked(rows);
        // This is null when nothing is tracked.
        return tracked is { Count: > 0 } ? tracked[0] : null;
    }

    public QuestText? Text() => _text is null ? null : Text(_text);

    private QuestText Text(ILocalizer text)
    {
        var npcs = NpcCatalog.Shipped;
        var items = ItemCatalog.Shipped;
        var map = _context?.Service<RegionMapPart>();
        return new QuestText
        {
            T = text.Get,
            Npc = id => npcs.TryGet(ContentId.Hash(id), out var npc) ? text.Get(npc.Name) : "",
            Item = hash => text.Get(items.NameKeyOf(hash)),
            Species = id => text.Get("monster." + id.Replace(':', '.')).TrimStart(),
            Area = id => map?.Layout?.Place(id)?.Name ?? "",
            Bag = BagCount,
        };
    }

    public int BagCount(uint hash)
    {
        if (FakeBag is not null) return FakeBag(hash);
        var client = _host?.Client;
        if (client is null || !client.HasBag) return 0;
        var count = 0;
        // Stacks of the same item are summed; with no client or no bag yet the count is 0.
        foreach (var item in client.OwnBag) if (item.Def == hash) count += item.Count;
        return count;
    }

    /// <summary>
    /// Both start at -1 so the first comparison in Tick differs.
    /// </summary>
    private long _seen = -1;
    private int _version = -1;

    public QuestBook Book { get; } = new(QuestContent.Quests);

    /// <summary>What Abandon sends, behind a seam so the port suite needs no network.</summary>
    private sealed class ClientSink(NetSimHost host) : IQuestSink
    {
        /// <summary>
        /// Reports false when no client is connected.
        /// </summary>
        public bool Abandon(int questIndex) => host.Client?.RequestQuestAbandon(questIndex, host.NowMs) ?? false;
    }
}
