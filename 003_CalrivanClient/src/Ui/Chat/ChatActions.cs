/*
 * Builds the context menu entries for one chat history row. Whisper needs a name, invite and trade
 * need a name or an entity other than uint.MaxValue, and mute and block each toggle against the
 * state read when the menu is built. Report does not act directly: it passes a second list, built
 * by Reasons, to the caller's reasons callback so the menu can show it.
 */
using System;
using System.Collections.Generic;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Chat;

/// <summary>
/// Actions offered for one history line.
/// </summary>
public static class ChatActions
{
    public static IReadOnlyList<ContextAction> For(
        ChatViewModel model, ILocalizer text, ChatRow row, Action<string> whisper,
        Action<IReadOnlyList<ContextAction>> reasons, Action<ChatRow>? trade = null)
    {
        var id = row.Line.CharacterId;
        var name = row.Line.Name;
        // The raw name is what gets whispered, while every label uses the model's ShownName form
        // of it.
        var shown = model.ShownName(name);
        // Both flags are read once here, so a menu left open after a change still requests the
        // opposite of the state at build time.
        var muted = model.Source.IsMuted(id);
        var blocked = model.Source.IsBlocked(id);
        var actions = new List<ContextAction>(6);
        if (name.Length > 0)
        {
            actions.Add(new ContextAction("whisper", text.Get("ui.chat.action.whisper", name), () => whisper(name)));
        }
        if (name.Length > 0 || row.Line.Entity != uint.MaxValue)
        {
            actions.Add(new ContextAction("invite", text.Get("ui.chat.action.invite", shown), () => model.Invite(row)));
            if (trade is not null)
            {
                actions.Add(new ContextAction("trade", text.Get("ui.player.trade", shown), () => trade(row)));
            }
        }
        actions.Add(new ContextAction(muted ? "unmute" : "mute", text.Get(muted ? "ui.chat.action.unmute" : "ui.chat.action.mute", shown), () => model.Mute(id, !muted)));
        actions.Add(new ContextAction(blocked ? "unblock" : "block", text.Get(blocked ? "ui.chat.action.unblock" : "ui.chat.action.block", shown), () => model.Block(id, !blocked)));
        actions.Add(new ContextAction("report", text.Get("ui.chat.action.report", shown), () => reasons(Reasons(model, text, id))));
        return actions;
    }

    public static IReadOnlyList<ContextAction> Reasons(ChatViewModel model, ILocalizer text, ulong characterId)
    {
        var actions = new List<ContextAction>(5);
        // Covers reason values 1 through 5 inclusive. A reason whose Name is N gives the id
        // "report_N" and the text key "ui.chat.report.N".
        for (var raw = (byte)1; raw <= 5; raw++)
        {
            // A fresh local is needed on each pass because the lambda below would otherwise
            // capture the shared loop variable and see its final value.
            var reason = (PlayerReportReason)raw;
            var name = PlayerReportReasons.Name(reason);
            actions.Add(new ContextAction("report_" + name, text.Get("ui.chat.report." + name), () => model.Report(characterId, reason)));
        }
        return actions;
    }
}
