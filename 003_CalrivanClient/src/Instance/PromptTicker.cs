using System;
using Godot;

namespace Calrivan.Client.Instance;

/// <summary>
/// The per-frame point of the interaction arbiter (LK-TC1): a tree node whose
/// `_Process` runs the given step once per frame.
/// </summary>
public sealed partial class PromptTicker : Node
{
    private readonly Action _step;

    /// <summary>A node whose step does nothing.</summary>
    public PromptTicker() : this(static () => { }) { }

    /// <param name="step">Called once per frame from `_Process`.</param>
    public PromptTicker(Action step) => _step = step;

    /// <summary>In-tree only: this node's process IS the frame cadence.</summary>
    public override void _Process(double delta) => _step();

    /// <summary>Export state text (owner's State delegate); "" if unwired.</summary>
    public Func<string> State { get; init; }

    /// <summary>
    /// Empty when no State delegate was given.
    /// </summary>
    public string StateText() => State?.Invoke() ?? "";
}
