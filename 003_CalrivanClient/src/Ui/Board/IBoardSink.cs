namespace Calrivan.Client.Ui.Board;

/// <summary>
/// What the board's buttons do. The renderer can lay every state out without a connection behind it.
/// </summary>
public interface IBoardSink
{
    /// <summary>Takes <c>rows[request]</c>; false when refused.</summary>
    bool Take(int request);

    /// <summary>Turns <c>rows[request]</c> in; false when refused.</summary>
    bool TurnIn(int request);

    /// <summary>The player dismissed the window.</summary>
    bool Close();
}
