namespace Calrivan.Client.Settings.Contracts;

using System.Threading.Tasks;
using Godot;

/// <summary>
/// Platform text input. Desktop uses the inline control; a Steam Deck uses Steam's
/// floating gamepad keyboard (steam-deck.md §4). The app injects the implementation and
/// the dev console consumes it without referencing graphics initialisation.
/// </summary>
public interface ITextEntry
{
    /// <summary>Edits the seeded field in place, but only for a keyboard pointer.</summary>
    Task<TextEntryResult> Request(Rect2 fieldRect, TextEntryMode mode, int maxLength);
}
