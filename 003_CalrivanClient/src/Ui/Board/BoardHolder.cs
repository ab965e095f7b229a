using Godot;

namespace Calrivan.Client.Ui.Board;

public partial class BoardHolder : Node
{
    private readonly System.Action _tick;

    /// <summary>
    /// Godot needs a parameterless constructor to create the node; chaining a no-op tick keeps
    /// _Process callable.
    /// </summary>
    public BoardHolder()
        : this(() => { }) { }

    public System.Func<string> State { get; init; } = () => "";

    /// <param name="tick">
    /// Called once per render frame to advance the game connection; a no-op
    /// is used when nothing needs advancing.
    /// </param>
    public BoardHolder(System.Action tick)
    {
        _tick = tick;
    }

    public override void _Process(double delta) => _tick();

    /// <summary>String dump of the board's current state.</summary>
    public string StateText() => State();
}
