using System.Collections.Generic;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Views;

// The grant hand-off between the receive path and the view, as a value:
// `LootFeed.Push` from the packet and `TryTake` from the view's tick.
public static class LootFeed
{
    // Dropping the OLDEST beyond this cap replaces an unbounded leak with
    // cosmetic loss: a dropped entry costs a display, not a credit.
    public const int MaxPending = 32;

    // Called by the packet receiver.
    public static void Push(in LootGrantedPacket p)
    {
        // `Push` adds one grant at a time, so the count never passes the cap and equality is
        // enough. The oldest grant goes first.
        if ( s_pending.Count == MaxPending )
        {
            s_pending.Dequeue();
        }

        s_pending.Enqueue(p);
    }

    // Called by the view's tick.
    public static bool TryTake(out LootGrantedPacket p)
        => s_pending.TryDequeue(out p);

    // Drops whatever grants are still pending.
    public static void Clear() => s_pending.Clear();

    /// <summary>
    /// Static: one queue for the whole process, outliving any view.
    /// </summary>
    private static readonly Queue<LootGrantedPacket> s_pending = new();
}
