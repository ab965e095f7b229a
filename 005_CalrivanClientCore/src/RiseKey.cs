namespace Calrivan.ClientCore;

/// <summary>
/// Turns the held interact key into one respawn request per press.
/// </summary>
public sealed class RiseKey
{
    /// <summary>
    /// True on a down edge when <see cref="GameClient.CanRise"/> or <see cref="GameClient.CanSecondWind"/>
    /// holds and the client's request was sent. An edge with nothing to rise from sends nothing.
    /// </summary>
    public bool Update(bool interactHeld, GameClient client)
    {
        // An edge is a press now that was not held at the last call.
        var edge = interactHeld && !_held;
        _held = interactHeld;
        // _held is already updated, so a press with nothing to rise from is used up and not
        // retried while held.
        return edge && (client.CanRise || client.CanSecondWind) && client.SendRespawnRequest();
    }

    // True: a key already down when this exists must be released before it counts, or every launch
    // with a held B would rise the character.
    private bool _held = true;
}
