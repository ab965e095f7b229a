/*
 * A node that calls a supplied action on every processed frame and reports text from a supplied
 * State function.
 */
using System;
using Godot;

namespace Calrivan.Client.Ui.Admin;

public partial class AdminHolder : Node
{
    private readonly Action _tick;

    public AdminHolder() : this(() => { }) { }

    public Func<string> State { get; init; } = () => "";

    public AdminHolder(Action tick)
    {
        _tick = tick;
    }

    public override void _Process(double delta) => _tick();

    public string StateText() => State();
}
