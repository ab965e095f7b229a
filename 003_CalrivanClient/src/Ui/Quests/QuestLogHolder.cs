using System;
using Godot;

namespace Calrivan.Client.Ui.Quests;

/// <summary>The dynamic screen node that drives the quest window. <see cref="StateText"/> is its
/// observable: the window's state, so a Godot check reads what the node is saying rather than
/// inferring it.</summary>
public partial class QuestLogHolder : Node
{
    private readonly Action _tick;
    public Func<string> State { get; init; } = () => "";

    /// <summary>
    /// Godot needs a parameterless constructor; this one drives nothing.
    /// </summary>
    public QuestLogHolder() : this(() => { }) { }

    public QuestLogHolder(Action tick) => _tick = tick;

    /// <summary>
    /// Calls the tick every frame.
    /// </summary>
    public override void _Process(double delta) => _tick();

    public string StateText() => State();
}
