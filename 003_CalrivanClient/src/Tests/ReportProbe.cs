/*
 * Shows a live chat panel inside a running client, fed by an in-memory chat source that holds one
 * seeded whisper line, and reports what happened as one line of text. Attach must succeed before
 * State can report anything about the panel, since it creates the panel and wires its trade
 * callback. Reports sent through the source are recorded as "id:reason" and also add a system line
 * to the feed. State's last field then shows that line's code.
 */
using System;
using Godot;
using Calrivan.Client.Localization;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Chat;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Tests;

/// <summary>
/// A menu and a report end to end, off a running game: the context menu over a line
/// and the report it sends. Gameplay test — it runs inside the Client.
/// </summary>
public partial class ReportProbe : Node
{
    private readonly Source _source = new();
    private string _trades = "";
    private ChatPanel? _panel;

    public const ulong Wren = 42UL;

    public bool Attach(Node shell)
    {
        // Nothing is added to the tree when the shell has no localizer; the caller sees false.
        if (shell is not ClientShell s || s.Context.Service<ILocalizer>() is not { } localizer)
            return false;
        var vm = new ChatViewModel(_source, localizer);
        // The line is seeded before the panel is built and shown, so it is present on first
        // display.
        _source.Add(new ChatLine(1, ChatKind.Whisper, 0, 7, Wren, "Wren", "you are terrible", null));
        _panel = new ChatPanel(vm, localizer, s.Context.Service<IEscapeHierarchy>()!)
        {
            Visible = true,
            Position = new Vector2(16, 16),
        };
        // Each trade appends the row's entity, so two trades on entity 7 read "7,7".
        _panel.Trade = row => _trades += (_trades.Length > 0 ? "," : "") + row.Line.Entity;
        _panel.KeepsPadFocus = () => true;
        var layer = new CanvasLayer { Name = "ReportProbeLayer", Layer = 50 };
        layer.AddChild(_panel);
        AddChild(layer);
        // OnShown is called by hand once the panel is in the tree under its layer.
        _panel.OnShown();
        return true;
    }

    /// <summary>focus owner, menu action ids, sent reports, last log line and trades, comma joined.</summary>
    public string State()
    {
        var focus = GetViewport()?.GuiGetFocusOwner();
        // The last feed line gives its Code, or its Name when Code is null; an empty feed gives
        // "".
        var last = _source.Feed.Count > 0 ? _source.Feed[^1].Line.Code ?? _source.Feed[^1].Line.Name : "";
        var menu = _panel?.Menu.ActionIds ?? Array.Empty<string>();
        return $"focus={focus?.Name} menu={string.Join(',', menu)} reports={_source.Reports} last={last} trades={_trades}";
    }

    private sealed class Source : IChatSource
    {
        private readonly System.Collections.Generic.List<ChatFeedItem> _feed = new();
        public string Reports = "";

        public System.Collections.Generic.IReadOnlyList<ChatFeedItem> Feed => _feed;
        public string LastWhisperFrom => "";
        public uint SelfEntity => uint.MaxValue;
        public System.Collections.Generic.IReadOnlyList<BlockedName> BlockedNames => Array.Empty<BlockedName>();
        public ChatTab Tab => ChatTab.All;
        public event Action<ChatLine>? LineAdded;
        /// <summary>
        /// The empty accessors drop any handler, so this event never fires.
        /// </summary>
        public event Action<GameLogEntry>? Logged { add { } remove { } }
        public event Action? SettingsChanged;

        public void Add(ChatLine line)
        {
            _feed.Add(new ChatFeedItem(line, null));
            LineAdded?.Invoke(line);
        }

        public ushort Report(ulong characterId, PlayerReportReason reason)
        {
            // A report for character 42 appends "42:" plus the reason's name, comma separated.
            Reports += (Reports.Length > 0 ? "," : "") + $"{characterId}:{reason}";
            Add(new ChatLine(0, ChatKind.System, 0, uint.MaxValue, 0,
                "", PlayerReportCodes.Line("report.sent"), "report.sent", 1));
            return 1;
        }

        public ushort Send(ChatOp op, string text, string name = "") => 0;
        public ushort Invite(uint entity, string name) => 0;
        public ushort QuickChat(ChatOp op, byte phrase, string name = "") => 0;
        public bool IsMuted(ulong characterId) => false;
        public void SetMuted(ulong characterId, bool muted) { }
        public bool IsBlocked(ulong characterId) => false;
        public void SetBlocked(ulong characterId, bool blocked) { }
        /// <summary>
        /// Tab stays All; only SettingsChanged is raised.
        /// </summary>
        public void SetTab(ChatTab tab) => SettingsChanged?.Invoke();
    }
}
