using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Ui.Items;

/// <summary>
/// The keyboard/pad move: activating a slot picks it up, activating another
/// drops it there, and Escape puts it back. The drop goes through the host,
/// so the same rules apply as for any other move.
/// </summary>
public sealed class SlotCursor
{
    private readonly SlotHost _host;
    private readonly IEscapeHierarchy? _escape;

    internal SlotCursor(SlotHost host, IEscapeHierarchy? escape)
    {
        _host = host;
        _escape = escape;
    }

    /// <summary>The slot currently held; null when nothing is picked up.</summary>
    public SlotRef? From { get; private set; }

    public int Count { get; private set; }

    /// <summary>
    /// Picks up when nothing is held (half the stack when
    /// <paramref name="half"/> is set and the stack has more than one item),
    /// otherwise drops onto <paramref name="slot"/>. A drop on the slot it
    /// came from is a put-back, not a move.
    /// </summary>
    public void Activate(ItemSlot slot, bool half)
    {
        if (From is { } from)
        {
            // Count is read before Drop, which zeroes it.
            var count = Count;
            // The cursor is released before the move, so it is empty even when the move is
            // refused.
            Drop();
            if (from != slot.Slot) _host.Move(from, slot, count);
            return;
        }
        var held = _host.Model.At(slot.Slot);
        if (held is null) return;
        // A stack of 7 picks up 3; a single item is never split, and a plain pick-up passes 0.
        PickUp(slot.Slot, half && held.Count > 1 ? held.Count / 2 : 0);
    }

    /// <summary>Picks up the given slot and registers <see cref="Cancel"/> with Escape.</summary>
    public void PickUp(SlotRef from, int count)
    {
        From = from;
        Count = count;
        // Escape then puts the item back; Drop takes Cancel off again so it is not left
        // registered.
        _escape?.Push(Cancel);
        _host.Find(from)?.Refresh();
    }

    /// <summary>Puts the held slot back: nothing lands, nothing is lost.</summary>
    public void Cancel() => Drop();

    private void Drop()
    {
        var from = From;
        From = null;
        Count = 0;
        _escape?.Remove(Cancel);
        // Redraws the slot that was held so it stops showing as picked up.
        if (from is { } held) _host.Find(held)?.Refresh();
    }
}
