using System;
using Godot;

namespace Calrivan.Client.Ui.Dialogue;

/// <summary>
/// The part's per-frame ticker -- a bare child node whose _Process drives
/// the part's tick.
/// </summary>
public partial class DialogueHolder(Action tick) : Node
{
    /// <summary>
    /// The parameterless form yields a holder that ticks nothing.
    /// </summary>
    public DialogueHolder() : this(() => { }) { }

    public Func<string> State { get; init; } = () => "";

    /// <summary>
    /// Runs once per frame while the node is in the tree.
    /// </summary>
    public override void _Process(double delta) => tick();

    public string StateText() => State();
}
