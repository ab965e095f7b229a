using System;
using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Chat;

/// <summary>
/// Everything the chat window needs from the running game: the records it shows, the name to fill the
/// whisper target with, the verbs it sends, and the player's mute and block lists.
/// </summary>
public interface IChatSource
{
    /// <summary>Everything the server has addressed to this connection, oldest first.</summary>
    public IReadOnlyList<ChatFeedItem> Feed { get; }

    /// <summary>The last whisper received. Empty until the player has received one.</summary>
    public string LastWhisperFrom { get; }

    /// <summary>Entity id of the player's own character, or 0 while none is loaded.</summary>
    public uint SelfEntity { get; }

    /// <summary>Sends a line; <paramref name="name"/> is the whisper target.</summary>
    public ushort Send(ChatOp op, string text, string name = "");

    /// <summary>
    /// Invite sends both the entity id and a name, and returns a ushort like the other verbs.
    /// </summary>
    public ushort Invite(uint entity, string name);

    /// <summary>A phrase from the quick-chat table; it holds no player text.</summary>
    public ushort QuickChat(ChatOp op, byte phrase, string name = "");

    /// <summary>Reports a player by character id, the reason from the enum.</summary>
    public ushort Report(ulong characterId, PlayerReportReason reason);

    /// <summary>One character id's local mute.</summary>
    public bool IsMuted(ulong characterId);

    /// <summary>
    /// Mutes are local and keyed by character id, not by name.
    /// </summary>
    public void SetMuted(ulong characterId, bool muted);

    /// <summary>One character id's local block.</summary>
    public bool IsBlocked(ulong characterId);

    /// <summary>
    /// Blocks are keyed by character id as well; BlockedNames is the named list for the settings
    /// screen.
    /// </summary>
    public void SetBlocked(ulong characterId, bool blocked);

    /// <summary>Every blocked name, read for the settings list.</summary>
    public IReadOnlyList<BlockedName> BlockedNames { get; }

    /// <summary>
    /// Tab is read-only, so every change goes through SetTab.
    /// </summary>
    public ChatTab Tab { get; }

    public void SetTab(ChatTab tab);

    /// <summary>
    /// LineAdded carries one chat line; Logged carries game log entries, a separate feed.
    /// </summary>
    public event Action<ChatLine> LineAdded;

    public event Action<GameLogEntry> Logged;

    /// <summary>
    /// Fires with no payload, so a listener re-reads the mute and block state it shows.
    /// </summary>
    public event Action SettingsChanged;
}
