using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.KeyInput;

/// <summary>
/// Reads what the player's input is doing right now.
/// </summary>
public interface IInputState
{
    /// <summary>Sustained press; the kind a chord requires.</summary>
    public bool Held(InputBinding binding);

    /// <summary>Pressed this frame, for rise-edge verbs.</summary>
    public bool Down(InputBinding binding);

    /// <summary>
    /// Released this frame: the falling edge that pairs with Down.
    /// </summary>
    public bool Up(InputBinding binding);
}
