/*
 * A Godot control that lets mouse input pass through, runs a supplied callback every frame and
 * routes its public check methods to init-only delegate hooks. The board and niche hooks receive
 * fixed sample packets built here. Every hook defaults to a no-op, so a check method whose hook
 * was never set does nothing.
 */
using System;
using Godot;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Entry;

/// <summary>
/// A control that ignores the mouse, runs a tick every frame and offers hooks for the catalogue checks.
/// </summary>
public partial class EntryHudHolder : Control
{
    private readonly Action _tick;

    /// <summary>
    /// Passes a no-op tick, so _Process then does nothing each frame.
    /// </summary>
    public EntryHudHolder() : this(() => { }) { }

    public EntryHudHolder(Action tick)
    {
        _tick = tick;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta) => _tick();
    public Func<string> State { get; init; } = () => "";

    public Action ShowWell { get; init; } = () => { };
    public Action WellCheck { get; init; } = () => { };
    public Action ShowRack { get; init; } = () => { };
    public Action<RunBoardPacket?> ShowBoard { get; init; } = _ => { };
    public Action<TrinketsPacket?> ShowNiche { get; init; } = _ => { };

    /// <summary>Resolved state text, for the catalogue check.</summary>

    public string StateText() => State();
    public void ShowWellForChecks() => ShowWell();
    public void WellCheckForChecks() => WellCheck();
    public void ShowKitRackForChecks() => ShowRack();

    /// <summary>
    /// Two sample rows, one wiped with two names and one cleared with a single name, so both reason
    /// branches and name joining get drawn.
    /// </summary>
    public void ShowRunBoardForChecks() => ShowBoard(new RunBoardPacket
    {
        Rows = new[]
        {
            new RunBoardRow(RunEndReason.Wiped, 1, 3, 5, 120, new[] { "Brita", "Olle" }),
            new RunBoardRow(RunEndReason.Cleared, 1, 5, 5, 340, new[] { "Saga" }),
        },
    });

    /// <summary>
    /// ORing 1, 1&lt;&lt;5 and 1&lt;&lt;11 sets bits 0, 5 and 11, so Owned is 1 + 32 + 2048 = 2081.
    /// </summary>
    public void ShowTrinketNicheForChecks() => ShowNiche(new TrinketsPacket { Owned = 1UL | (1UL << 5) | (1UL << 11) });
}
