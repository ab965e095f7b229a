using System;
using System.Collections.Generic;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Board;

/// <summary>
/// One posted contract, fully resolved — text, announced wages, the action
/// it offers — for the board's cards. The view renders these; it never
/// re-resolves the request id or the wire frame.
/// </summary>
public readonly record struct BoardCardView(
    int Slot,
    int Request,
    string TitleKey,
    string PosterKey,
    string StepKey,
    int Coins,
    int Xp,
    int Minutes,
    BoardAction Action,
    string StateKey);

public sealed class BoardModel
{
    /// <summary>
    /// Values of BoardSlotEntry.State. Any other byte offers no action and maps to the "full" key.
    /// </summary>
    private const byte StateOpen = 0;
    private const byte StateTaken = 1;
    private const byte StateReturn = 2;
    private const byte StateDone = 3;

    public BoardModel(BoardEntry board, BoardCatalog catalog, long ageMs = 0)
    {
        Entry = board;
        // An unknown board keeps the generic title and produces no cards, because every slot is
        // then skipped.
        catalog.TryGet(board.Board, out NoticeBoardDef? def);
        Def = def;
        NameKey = def == null ? "ui.board.title" : BoardCatalog.NameKey(def.Id);
        RestedPct = board.RestedPct;
        var cards = new List<BoardCardView>();
        BoardSlotEntry[] slots = board.Slots ?? Array.Empty<BoardSlotEntry>();
        for (int i = 0; i < slots.Length; i++)
        {
            BoardSlotEntry s = slots[i];
            // Slot stays the index in the wire array, so skipped slots leave gaps in Slot numbers.
            if (def == null || s.Request >= def.Requests.Count)
                continue; // pack drift: skip an unresolvable id
            QuestDef quest = def.Requests[(int)s.Request].Quest;
            // Age the countdown by how old the snapshot is, so a card never
            // shows more time than is really left.
            long left = Math.Max(0, (long)s.SecondsLeft - ageMs / 1000);
            cards.Add(new BoardCardView(
                i,
                s.Request,
                quest.Title,
                catalog.NpcName(quest.Giver),
                quest.Steps.Count > 0 ? quest.Steps[0].Text : "",
                NoticeBoardRules.WithRested(quest.Coins, RestedPct),
                NoticeBoardRules.WithRested(quest.Xp, RestedPct),
                (int)((left + 59) / 60), // whole minutes, rounded up
                s.State switch
                {
                    StateOpen => BoardAction.Take,
                    StateReturn => BoardAction.TurnIn,
                    _ => BoardAction.None,
                },
                StateKey(s.State)));
        }
        Cards = cards;
    }

    public BoardEntry Entry { get; }
    public NoticeBoardDef? Def { get; }
    public string NameKey { get; }
    public int RestedPct { get; }
    public IReadOnlyList<BoardCardView> Cards { get; }

    public static string StateKey(byte state) => state switch
    {
        StateOpen => "ui.board.take",
        StateTaken => "ui.board.taken",
        StateReturn => "ui.board.turn_in",
        StateDone => "ui.board.done",
        _ => "ui.board.full",
    };

    // The shared coin formatter (CoinText).
    public static string Coins(int silver) => CoinText.Format(silver);

    /// <summary>
    /// Compares only board, rested bonus and each slot's request and state. Ticking SecondsLeft
    /// alone never counts as a change, and null slots equal an empty array.
    /// </summary>
    public bool Same(in BoardEntry b)
    {
        if (b.Board != Entry.Board || b.RestedPct != Entry.RestedPct)
            return false;
        BoardSlotEntry[] a = b.Slots ?? Array.Empty<BoardSlotEntry>();
        BoardSlotEntry[] c = Entry.Slots ?? Array.Empty<BoardSlotEntry>();
        if (a.Length != c.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i].Request != c[i].Request || a[i].State != c[i].State)
                return false;
        return true;
    }
}
