using System;
using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Sound.Model;

/// <summary>
/// Rate limiting for input-driven UI cues — at most one plays per frame, the
/// strongest of <c>ui_open</c> &gt; <c>ui_close</c> &gt; <c>ui_tab</c> &gt;
/// <c>ui_click</c> surviving (ADR 0043). A game opening noted in the same
/// frame as a player-driven tick (<c>ui_click</c> / <c>ui_tab</c>) plays as
/// <c>ui_open</c>.
/// </summary>
public sealed class InputCueBatch
{
    /// <summary>The input cues, strongest first.</summary>
    public static readonly IReadOnlyList<string> Strength =
        ["ui_open", "ui_close", "ui_tab", "ui_click"];

    /// <summary>
    /// The game-mounted cue (<c>GameRoute</c>) — the shell-open pattern,
    /// attributed to opening a game tab.
    /// </summary>
    public const string GameOpen = "ui_open.game";

    /// <summary>
    /// Index into Strength of the strongest cue queued this frame; -1 means none.
    /// </summary>
    private int _strongest = -1;
    private bool _gameOpen;
    private bool _playerPress;

    /// <summary>Whether a cue is waiting for the frame.</summary>
    public bool Pending => _strongest >= 0 || _gameOpen;

    /// <summary>
    /// Notes a cue for the coming frame — returns whether the cue was taken.
    /// <see cref="GameOpen"/> is always taken; any other cue only if it is in
    /// <see cref="Strength"/>.
    /// </summary>
    public bool Queue(string cueId)
    {
        if (cueId == GameOpen)
        {
            // A game open alone never yields a cue from Take, though Pending reports it. It only
            // turns a same-frame click or tab into ui_open.
            _gameOpen = true;
            return true;
        }
        int rank = RankOf(cueId);
        if (rank < 0)
            return false;
        if (cueId is "ui_click" or "ui_tab")
            _playerPress = true;
        // A lower rank is stronger: ui_tab (2) then ui_close (1) leaves ui_close.
        if (_strongest < 0 || rank < _strongest)
            _strongest = rank;
        return true;
    }

    /// <summary>
    /// The frame's pending cue — <c>ui_open</c> when a game opened alongside a
    /// player-driven tick; otherwise the strongest input cue, null with
    /// nothing pending; clears either way.
    /// </summary>
    public string? Take()
    {
        // It is read before clearing so every flag resets, even on the early returns below.
        int strongest = _strongest;
        bool raised = _gameOpen && _playerPress;
        _strongest = -1;
        _gameOpen = false;
        _playerPress = false;
        if (raised)
            return "ui_open";
        if (strongest < 0)
            return null;
        return Strength[strongest];
    }

    /// <summary>The cue's index in <see cref="Strength"/> — lower is stronger, -1 when absent.</summary>
    private static int RankOf(string? cueId)
    {
        if (cueId is null)
            return -1;
        for (int rank = 0; rank < Strength.Count; rank++)
            if (string.Equals(Strength[rank], cueId, StringComparison.Ordinal))
                return rank;
        return -1;
    }
}
