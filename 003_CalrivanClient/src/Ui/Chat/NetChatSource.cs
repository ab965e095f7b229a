using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Chat;

/// <summary>One feed entry: a line said/heard/announced by a person, or,
/// when Log is set, a formatted fight log line.</summary>
public readonly record struct ChatFeedItem(ChatLine Line, GameLogEntry? Log = null);

/// <summary>
/// IChatSource over the live GameClient. The client saves chat and throws it
/// away on every world move; this holds its own list and re-joins when the
/// client object is swapped, so the HUD is the one stable place chat lands.
/// </summary>
public sealed class NetChatSource : IChatSource
{
    private readonly Func<GameClient?> _client;
    private readonly List<ChatFeedItem> _feed = new();
    /// <summary>
    /// Counts are kept per kind, so the cap applies to each kind apart: the feed holds up to 200
    /// chat lines plus 200 log lines, 400 items at most.
    /// </summary>
    private int _chatCount;
    private int _logCount;
    private GameClient? _bound;

    /// <summary>How many chat lines, and separately how many log lines, the
    /// feed keeps before dropping the oldest of that kind.</summary>
    private const int MaxLines = 200;

    public NetChatSource(Func<GameClient?> client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    public IReadOnlyList<ChatFeedItem> Feed => _feed;
    public event Action<ChatLine>? LineAdded;
    public event Action<GameLogEntry>? Logged;
    public event Action? SettingsChanged;

    public IReadOnlyList<BlockedName> BlockedNames => Current?.BlockedNames ?? Array.Empty<BlockedName>();
    public ChatTab Tab => Current?.ChatTab ?? ChatTab.All;

    public void SetTab(ChatTab tab) => Current?.SetChatTab(tab);

    public string LastWhisperFrom => Current?.LastWhisperFrom ?? string.Empty;

    /// <summary>sim.self, once the server has welcomed us; until then the HUD
    /// must not tag anyone as "you".</summary>
    public uint SelfEntity => Current is { Welcomed: true } c ? c.Self : uint.MaxValue;

    /// <summary>
    /// Every read goes through Poll, so a swapped client is picked up by whatever touches the
    /// source first, not only by an explicit Poll.
    /// </summary>
    private GameClient? Current { get { Poll(); return _bound; } }

    /// <summary>Pick up the client object after a swap, and drop the stale one.</summary>
    public void Poll()
    {
        var c = _client();
        // This is the same object and is already subscribed, and adding the handlers again would
        // deliver each line twice.
        if (ReferenceEquals(c, _bound)) return;
        // Unhook the old client first so it cannot keep feeding lines into the list. The feed
        // itself is kept across the swap.
        if (_bound is not null)
        {
            _bound.ChatReceivedLine -= Add;
            _bound.GameLogged -= AddLog;
            _bound.ChatSettingsChanged -= OnSettings;
        }
        _bound = c;
        if (_bound is not null)
        {
            _bound.ChatReceivedLine += Add;
            _bound.GameLogged += AddLog;
            _bound.ChatSettingsChanged += OnSettings;
        }
    }

    /// <summary>
    /// 0 means nothing was sent because no client is bound.
    /// </summary>
    public ushort Send(ChatOp op, string text, string name = "") =>
        Current?.SendChat(op, text, 0, name) ?? (ushort)0;

    /// <summary>A canned phrase. The server decides what it says; a client
    /// cannot send arbitrary speech.</summary>
    public ushort QuickChat(ChatOp op, byte phrase, string name = "") =>
        Current?.QuickChat(op, phrase, name) ?? (ushort)0;

    public ushort Invite(uint entity, string name) =>
        Current is { } c
            ? entity != uint.MaxValue ? c.InviteToParty(entity) : c.InviteToParty(name)
            : (ushort)0;

    public ushort Report(ulong characterId, PlayerReportReason reason) =>
        Current?.ReportPlayer(characterId, reason) ?? (ushort)0;

    public bool IsMuted(ulong characterId) => Current?.Muted is { } set && Contains(set, characterId);
    public void SetMuted(ulong characterId, bool muted)
    {
        var c = Current;
        if (c is null) return;
        if (muted) c.Mute(characterId); else c.Unmute(characterId);
    }

    public bool IsBlocked(ulong characterId) => Current?.Blocked is { } set && Contains(set, characterId);
    public void SetBlocked(ulong characterId, bool blocked)
    {
        var c = Current;
        if (c is null) return;
        if (blocked) c.Block(characterId); else c.Unblock(characterId);
    }

    private static bool Contains(IReadOnlyCollection<ulong> set, ulong id) =>
        set is ICollection<ulong> c ? c.Contains(id) : set.Contains(id);

    private void OnSettings() => SettingsChanged?.Invoke();

    private void Add(ChatLine line)
    {
        _chatCount = Append(new ChatFeedItem(line), _chatCount, log: false);
        LineAdded?.Invoke(line);
    }

    private void AddLog(GameLogEntry entry)
    {
        _logCount = Append(new ChatFeedItem(default, entry), _logCount, log: true);
        Logged?.Invoke(entry);
    }

    private int Append(ChatFeedItem item, int count, bool log)
    {
        // At the cap, remove the oldest item of the same kind wherever it sits. With 200 chat
        // lines and 30 log lines, a new chat line drops the first chat line and leaves every log
        // line. count >= MaxLines means one exists, so FindIndex cannot return -1 here.
        if (count >= MaxLines)
        {
            _feed.RemoveAt(_feed.FindIndex(f => f.Log.HasValue == log));
            count--;
        }
        _feed.Add(item);
        return count + 1;
    }
}
