namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// The one place that decides whether game input is ignored or locked right now. The hotkey dispatcher asks
/// it, and so does any game-side script that reads a key raw, so both share one definition.
/// </summary>
public interface IInputContext
{
    /// <summary>One lock that pauses all game input, keyboard and mouse alike.</summary>
    public bool GameInputLocked { get; }

    /// <summary>A text box owns the characters, so the dispatcher drops shortcuts reading printable text.</summary>
    public bool TextFieldFocused { get; }

    /// <summary>
    /// The shell owns the device and the game is not being driven: on the title, for example. This is what
    /// keeps one press from doing two things.
    /// </summary>
    public bool UiFocused { get; }

    /// <summary>Whether the running build exposes development cheats at all.</summary>
    public bool CheatsAllowed { get; }

    /// <summary>Closes the window that is in front, as if its close button were pressed; true if there was one.</summary>
    public bool CloseForemostWindow();

    /// <summary>Hands the cursor back out of a typed-into field, so the next shortcut finds the game.</summary>
    public void EndTextEditing();
}
