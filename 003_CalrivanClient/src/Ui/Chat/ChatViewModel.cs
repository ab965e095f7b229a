using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrivan.Client.Localization.Contracts;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Chat;

/// <summary>One history row, already resolved to English. ColourToken is an
/// ink/parchment theme key, never a raw colour. CanAct is false for the
/// local player's own rows so the HUD builds no menu for them.</summary>
public sealed record ChatRow(ChatLine Line, string Text, string ColourToken, bool CanAct,
    GameLogEntry? Log = null);

/// <summary>
/// The logic the chat dock needs, with the widgets left out. Rows, channel
/// state, and both slash-command grammars are here; pressing Enter on a field
/// is the only thing that stays in the view, so every rule here is exercised
/// by the headless tests.
/// </summary>
public sealed class ChatViewModel
{
    private readonly ILocalizer _text;
    private readonly GameLogText _log;
    public static readonly ChatTab[] Tabs = { ChatTab.All, ChatTab.Say, ChatTab.Party, ChatTab.Whisper, ChatTab.Combat };

    public ChatViewModel(IChatSource source, ILocalizer text, GameLogText? log = null)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        _text = text ?? throw new ArgumentNullException(nameof(text));
        _log = log ?? GameLogText.Shipped(text);
        Source.LineAdded += OnLine;
        Source.Logged += _ => Changed?.Invoke();
        Source.SettingsChanged += () => Changed?.Invoke();
    }

    public IChatSource Source { get; }
    public ChatChannel Channel { get; private set; }
    public string WhisperTarget { get; private set; } = string.Empty;
    public ChatTab Tab => Source.Tab;
    public event Action? Changed;
    /// <summary>A line that calls for a bubble above the speaker: a real
    /// speech line with a body somewhere to put it. The HUD resolves the body
    /// through its snapshot; this type knows nothing of it.</summary>
    public event Action<ChatLine>? SayArrived;

    /// <summary>The channel as the player sees it: it is named after the
    /// whisper target once one is set.</summary>
    public string ChannelLabel => Channel switch
    {
        ChatChannel.Party => _text.Get("ui.chat.channel.party"),
        ChatChannel.Whisper => _text.Get("ui.chat.channel.whisper", WhisperTarget),
        _ => _text.Get("ui.chat.channel.say"),
    };

    /// <summary>Enough of the history to repaint the dock on its own, every
    /// row ready to draw.</summary>
    public IReadOnlyList<ChatRow> Rows()
    {
        var rows = new List<ChatRow>();
        // Rows are rebuilt from the feed on every call, so muting, blocking or a tab change also
        // hides or reveals lines that arrived earlier.
        foreach (var item in Source.Feed)
            if (item.Log is { } e)
            {
                if (InTab(e))
                    rows.Add(new ChatRow(default, _log.Text(e), GameLogText.Colour(e), false, e));
            }
            else if (Shown(item.Line) && InTab(item.Line))
                rows.Add(Row(item.Line));
        return rows;
    }

    /// <summary>A tab's label in the player's words.</summary>
    public string TabLabel(ChatTab tab) => _text.Get("ui.chat.tab." + tab.ToString().ToLowerInvariant());

    public void SetTab(ChatTab tab)
    {
        // Tab is read back from the source, so it is set there before anything raises Changed.
        Source.SetTab(tab);
        switch (tab)
        {
            case ChatTab.Say: SetChannel(ChatChannel.Say); break;
            case ChatTab.Party: SetChannel(ChatChannel.Party); break;
            // The Whisper tab only moves the channel when someone is known to whisper to. An empty
            // target argument keeps the current one, and the last whisperer is used only when none
            // is set.
            case ChatTab.Whisper when WhisperTarget.Length > 0 || Source.LastWhisperFrom.Length > 0:
                SetChannel(ChatChannel.Whisper, WhisperTarget.Length == 0 ? Source.LastWhisperFrom : ""); break;
            // All and Combat keep the current channel, and a Whisper tab with no one to whisper to
            // also lands here.
            default: Changed?.Invoke(); break;
        }
    }

    /// <summary>The real blocked set by the names the server remembers, so
    /// the settings panel can list and lift them without a roster on screen.
    /// A name the server has not echoed yet is shown unnamed, never by the
    /// label the player chose for it.</summary>
    public IReadOnlyList<(ulong Id, string Name)> BlockedNames() =>
        Source.BlockedNames.Select(b => (b.CharacterId, ShownName(b.Name))).ToArray();

    public void SetChannel(ChatChannel channel, string target = "")
    {
        // With no target given and none stored, the call changes nothing and raises no Changed.
        if (channel == ChatChannel.Whisper)
        {
            if (target.Length == 0) target = WhisperTarget;
            if (target.Length == 0) return; // no one to whisper yet
            WhisperTarget = target;
        }
        Channel = channel;
        Changed?.Invoke();
    }

    /// <summary>Tab on an empty, unfocused field: Say → Party → Whisper.</summary>
    public void NextChannel()
    {
        // Party goes on to Whisper only when a target or a last whisperer exists, and otherwise
        // back to Say. Whisper always returns to Say.
        ChatChannel next = Channel switch
        {
            ChatChannel.Say => ChatChannel.Party,
            ChatChannel.Party when WhisperTarget.Length > 0 || Source.LastWhisperFrom.Length > 0 => ChatChannel.Whisper,
            _ => ChatChannel.Say,
        };
        SetChannel(next, next == ChatChannel.Whisper && WhisperTarget.Length == 0 ? Source.LastWhisperFrom : "");
    }

    /// <summary>The dock's own commands, handled before the server's grammar:
    /// /s /p /w /r /invite. Anything else goes out on the current channel.
    /// Returns the nonce, or 0 for a command handled locally (a /w with a
    /// name and nothing to say only switches the channel).</summary>
    public ushort Submit(string raw)
    {
        raw ??= string.Empty;
        // This is trimmed only to spot a command. Plain speech is sent as raw, leading spaces
        // included.
        var text = raw.TrimStart();
        if (text.StartsWith('/'))
        {
            int sp = text.IndexOf(' ');
            // Verbs match case-insensitively, so /S and /s are the same.
            string verb = (sp < 0 ? text : text[..sp]).ToLowerInvariant();
            // rest is everything after the first space, untrimmed: "/s  hi" sends " hi", and "/s"
            // alone or "/s " only switches the channel and returns 0.
            string rest = sp < 0 ? string.Empty : text[(sp + 1)..];
            switch (verb)
            {
                case "/s":
                    SetChannel(ChatChannel.Say);
                    return rest.Length > 0 ? Source.Send(ChatOp.Say, rest) : (ushort)0;
                case "/p":
                    SetChannel(ChatChannel.Party);
                    return rest.Length > 0 ? Source.Send(ChatOp.Party, rest) : (ushort)0;
                case "/w":
                {
                    string body = rest.TrimStart();
                    int gap = body.IndexOf(' ');
                    string target = gap < 0 ? body : body[..gap];
                    // Without a name the channel stays as it is and an empty whisper goes out with
                    // no target.
                    if (target.Length == 0) return Source.Send(ChatOp.Whisper, string.Empty);
                    SetChannel(ChatChannel.Whisper, target);
                    // "/w Ann hello there" whispers "hello there" to Ann, while "/w Ann" only
                    // switches the channel.
                    return gap < 0 ? (ushort)0 : Source.Send(ChatOp.Whisper, body[(gap + 1)..], target);
                }
                case "/invite":
                    // Explicit: a name in chat says who to reach, so it never
                    // invites the player they are talking to.
                    return Source.Invite(uint.MaxValue, rest.Trim());
                case "/r":
                {
                    string to = Source.LastWhisperFrom;
                    // With no last whisperer the channel stays, but any text is still sent with an
                    // empty target.
                    if (to.Length > 0) SetChannel(ChatChannel.Whisper, to);
                    return rest.Length == 0 ? (ushort)0
                        : Source.Send(ChatOp.Whisper, rest, to);
                }
                // anything else starting with a slash is ordinary speech
            }
        }
        // Unknown verbs fall through to here and go out whole, slash and all.
        return Channel switch
        {
            ChatChannel.Party => Source.Send(ChatOp.Party, raw),
            ChatChannel.Whisper => Source.Send(ChatOp.Whisper, raw, WhisperTarget),
            _ => Source.Send(ChatOp.Say, raw),
        };
    }

    /// <summary>Invites a row's speaker: by entity when the row has one, else
    /// by the name it carries.</summary>
    public ushort Invite(ChatRow row) => Source.Invite(row.Line.Entity, row.Line.Name);

    /// <summary>A canned phrase picked from the menu. Works on the current
    /// channel and whispers to the current whisper target.</summary>
    public ushort Quick(byte phrase) => Channel switch
    {
        ChatChannel.Party => Source.QuickChat(ChatOp.Party, phrase),
        ChatChannel.Whisper => Source.QuickChat(ChatOp.Whisper, phrase, WhisperTarget),
        _ => Source.QuickChat(ChatOp.Say, phrase),
    };

    /// <summary>A phrase id by its English. Ids are only a compact name on the
    /// wire: every client shows the same words.</summary>
    public string Phrase(byte id) => _text.Get("ui.chat.phrase." + id.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Changed is raised because Rows applies mute and block when it reads, so existing rows change
    /// too. Report changes no row and raises nothing.
    /// </summary>
    public void Mute(ulong characterId, bool muted) { Source.SetMuted(characterId, muted); Changed?.Invoke(); }
    public void Block(ulong characterId, bool blocked) { Source.SetBlocked(characterId, blocked); Changed?.Invoke(); }
    public void Report(ulong characterId, PlayerReportReason reason) => Source.Report(characterId, reason);

    /// <summary>A read-only line of the panel state for the platform probe, so
    /// a test reads words back instead of grabbing pixels.</summary>
    public string StateText()
    {
        var rows = Rows();
        var sb = new System.Text.StringBuilder();
        sb.Append("channel=").Append(Channel.ToString().ToLowerInvariant())
            .Append(" tab=").Append(Tab.ToString().ToLowerInvariant())
            .Append(" blocked=").Append(Source.BlockedNames.Count.ToString(CultureInfo.InvariantCulture))
            .Append(" n=").Append(rows.Count.ToString(CultureInfo.InvariantCulture));
        if (rows.Count > 0)
        {
            var last = rows[rows.Count - 1];
            sb.Append(" last=").Append(last.Log is { } e
                ? "log:" + e.Kind.ToString().ToLowerInvariant()
                : last.Line.IsSystem ? last.Line.Code : last.Line.Name + ":" + last.Line.Text);
        }
        return sb.ToString();
    }

    /// <summary>True when a history line matches, by kind and by either what
    /// was said (y.text) or what it became (y.code, before translation).</summary>
    public bool HasLine(int kind, string name, string text) => Rows().Any(r =>
        r.Log is null && (int)r.Line.Kind == kind && (name.Length == 0 || r.Line.Name == name)
        && (r.Line.Text.Contains(text, StringComparison.Ordinal) || r.Line.Code == text));

    /// <summary>True when a combat row matches by kind and formatted text.</summary>
    public bool HasLog(string kind, string text) => Rows().Any(r =>
        r.Log is { } e && e.Kind.ToString().Equals(kind, StringComparison.OrdinalIgnoreCase)
        && r.Text.Contains(text, StringComparison.Ordinal));

    /// <summary>
    /// &amp;&amp; binds before ||, so the Combat tab shows every log entry, All shows only
    /// non-combat ones, and every other tab shows none.
    /// </summary>
    private bool InTab(in GameLogEntry e) => Tab == ChatTab.Combat || Tab == ChatTab.All && !e.IsCombat;

    /// <summary>
    /// System lines, whispers we sent and announcements ignore mute and block. Any other line is
    /// hidden while its character id is muted or blocked.
    /// </summary>
    private bool Shown(ChatLine l) =>
        l.IsSystem || l.Kind is ChatKind.WhisperTo or ChatKind.Announce
        || !Source.IsMuted(l.CharacterId) && !Source.IsBlocked(l.CharacterId);

    /// <summary>
    /// System lines and announcements show on every tab, Combat included.
    /// </summary>
    private bool InTab(ChatLine l) =>
        l.IsSystem || l.Kind is ChatKind.Announce || Tab switch
        {
            ChatTab.Say => l.Kind is ChatKind.Say or ChatKind.Shout,
            ChatTab.Party => l.Kind is ChatKind.Party,
            ChatTab.Whisper => l.Kind is ChatKind.WhisperFrom or ChatKind.WhisperTo,
            ChatTab.Combat => false,
            _ => true,
        };

    private ChatRow Row(ChatLine l)
    {
        // A system line travels as a code and resolves like a quest or world
        // line; anything else reads as it was said.
        string body = l.IsSystem ? Localized(l.Code, l.Text) : BubbleText(l);
        // A server shout names no player: the name is a short key, never a
        // body, so it is shown in the player's words like every other notice.
        string who = l.Kind is ChatKind.Shout
            ? _text.Get(l.Name) : ShownName(l.Name);
        // A shout uses the say template, and a system line falls to the default and is the
        // resolved body alone.
        string line = l.Kind switch
        {
            ChatKind.Say or ChatKind.Shout => _text.Get("ui.chat.line.say", who, body),
            ChatKind.Party => _text.Get("ui.chat.line.party", who, body),
            ChatKind.WhisperFrom => _text.Get("ui.chat.line.whisper", who, body),
            ChatKind.WhisperTo => _text.Get("ui.chat.line.whisper_sent", who, body),
            ChatKind.Announce => _text.Get("ui.chat.line.server", body),
            _ => body,
        };
        // These are theme keys only: attention for system and announce, good for party, quest-ink
        // for whispers, and ink for the rest.
        string token = l.IsSystem || l.Kind is ChatKind.Announce ? "attention"
            : l.Kind switch
            {
                ChatKind.Party => "good",
                ChatKind.WhisperFrom or ChatKind.WhisperTo => "quest-ink",
                _ => "ink",
            };
        // The player's own row is not actionable, and neither is one carrying
        // no character id (a server echo we cannot map yet).
        bool canAct = !l.IsSystem && l.CharacterId != 0 && l.CharacterId != _selfCharacter;
        return new ChatRow(l, line, token, canAct);
    }

    /// <summary>What a speech or shout line words: a server shout carries a
    /// key and becomes its words; a canned phrase becomes its English; any
    /// other line is the text as said. Public because the HUD re-resolves a
    /// History row's words, and that must never diverge from here.</summary>
    public string BubbleText(ChatLine l) => l.Kind == ChatKind.Shout
        ? _text.Get(l.Text)
        : l.Phrase == 0 ? l.Text : Phrase(l.Phrase);

    /// <summary>A player still unnamed by the server is a gap, not a slot to
    /// paste an id into; an echoed displayname stands on its own.</summary>
    public string ShownName(string name) => name.Length > 0 ? name : _text.Get("ui.chat.no_name");

    /// <summary>World and quest lines travel as codes and become words at the
    /// last step; a client with a missing translation still shows the shipped
    /// English rather than the key.</summary>
    private string Localized(string code, string english)
    {
        string s = _text.Get(code);
        // Get handing back the key itself is taken as a missing translation.
        return s != code ? s : english;
    }

    /// <summary>Own character id, learnt when our own entity's line arrives.</summary>
    private ulong _selfCharacter;

    private void OnLine(ChatLine line)
    {
        // Only a Say line from our own entity sets it. Until then it stays 0, which canAct already
        // rules out.
        if (line.Kind == ChatKind.Say && line.Entity == Source.SelfEntity)
            _selfCharacter = line.CharacterId;
        // This reads as Kind is (Say or Shout) && ..., so a bubble needs an entity to sit over,
        // and a muted or blocked speaker gets none.
        if (line.Kind is ChatKind.Say or ChatKind.Shout && line.Entity != uint.MaxValue && Shown(line))
            SayArrived?.Invoke(line);
        // Changed is raised for every line, even one Rows will hide, so the dock repaints anyway.
        Changed?.Invoke();
    }
}
