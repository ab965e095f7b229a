namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// The one surface UI authors call to play an interface sound.
/// </summary>
public interface IUiCueSink
{
    /// <summary>
    /// Plays by cue id and returns a bool.
    /// </summary>
    public bool Play(string cueId);

    /// <summary>
    /// Plays the cue on a later frame rather than the one the input arrived in.
    /// </summary>
    public bool QueueInputCue(string cueId);
}
