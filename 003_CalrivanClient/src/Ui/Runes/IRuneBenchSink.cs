using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Runes;

/// <summary>
/// What the rune board can do: socket a rune from the bag into a weapon, or take it out again.
/// </summary>
public interface IRuneBenchSink
{
    /// <summary>True once a packet has gone; the reply is the ledger write or a rejection, and that is all.</summary>
    public bool Socket(ItemSlot weapon, int socket, int bagSlot);

    /// <summary>
    /// Same reply rule as Socket: true means the packet went, not that it was accepted.
    /// </summary>
    public bool Unsocket(ItemSlot weapon, int socket, int bagSlot);
}
