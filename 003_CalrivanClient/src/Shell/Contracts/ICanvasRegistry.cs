namespace Calrivan.Client.Shell.Contracts;

/// <summary>
/// Externally visible UI clients register here; the same call drives the close action, the
/// pointer-check in the tool stack, and the visibility mask. A client that does not register
/// under the mouse-usable condition can cause a mouse input to be wrongly suppressed.
/// </summary>
public interface ICanvasRegistry
{
    /// <summary>
    /// Unregister with the same instance, or the client keeps receiving visibility and close
    /// actions.
    /// </summary>
    void Register(ITaggedCanvas canvas);

    void Unregister(ITaggedCanvas canvas);

    /// <summary>Applies a visibility change to every registered client of the given tags.</summary>
    void SetVisibility(UiCanvasTag mask, bool visible);

    /// <summary>Toggles every registered client of the given tags.</summary>
    void Toggle(UiCanvasTag mask);
}
