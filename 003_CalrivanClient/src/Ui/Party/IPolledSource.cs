namespace Calrivan.Client.Ui.Party;

/// <summary>
/// A source whose answers arrive in state snapshots, so the shell must poll it every frame.
/// </summary>
public interface IPolledSource
{
    /// <summary>
    /// Call every frame; an answer shows only after a Poll has read it.
    /// </summary>
    public void Poll();
}
