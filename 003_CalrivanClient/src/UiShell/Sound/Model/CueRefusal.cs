using Godot;

namespace Calrivan.Client.UiShell.Sound.Model;

/// <summary>
/// Why a cue did not play, when it did not. Only for a caller that must
/// tell a refusal of policy from a silent failure: the world's use legibility
/// refusal names the player for grabbing while carrying, and says nothing when
/// the cue is unknown or still in its tail.
/// </summary>
public enum CueRefusal
{
    /// <summary>
    /// None means the cue played; each other value names why it did not.
    /// </summary>
    None,
    UnknownCue,
    CoolingDown,
    VoicesFull
}
