namespace Calrivan.Client.Shell.Contracts;

/// <summary>
/// Per-frame moves-only inputs to the stack's pointer management: whether the pointer is over a
/// Windows client, and whether a modal is open. There is no pickable flag. Kept separate from
/// the toolbar presence pair.
/// </summary>
public interface IUiPointerState
{
    /// <summary>
    /// The stack re-reads this every frame rather than caching it.
    /// </summary>
    bool MouseOverUi { get; }

    bool ModalOpen { get; }
}
