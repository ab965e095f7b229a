using System;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Instance;

/// <summary>One frame's statement of the lantern at foot.</summary>
public readonly record struct LanternPrompt(LanternPromptKind Kind, int Lantern, int SecondsLeft)
{
    /// <summary>
    /// Lantern -1 is the same "no lantern" index that Nearest returns.
    /// </summary>
    public static readonly LanternPrompt None = new(LanternPromptKind.None, -1, 0);
}

/// <summary>The client's half of the shrine's touch radius, and the nearest lantern.</summary>
/// <remarks>
/// The touch radius mirrors the server's, so a prompt does not fire where the touch would be
/// refused as too far. The lantern state, the channeler and the channel deadline come from
/// the packet; the prompt states them rather than guessing.
/// </remarks>
public static class ObjectiveReach
{
    /// <summary>
    /// The reach is 2 m. Distances are compared squared, so no square root is taken.
    /// </summary>
    private const long TouchMm = 2_000;
    private const int LanternSlots = 4;
    private const long TickMs = 20;

    /// <summary>The nearest <c>Ready</c> lantern within touch reach, or −1.</summary>
    public static int ReadyLantern(in ObjectivePacket objective, long x, long y)
        => Nearest(in objective, x, y, readyOnly: true);

    /// <summary>
    /// What the player, standing at (<paramref name="x"/>,<paramref name="y"/>), can do about
    /// the shrine at foot. <paramref name="serverMs"/> turns the channel deadline (a server
    /// tick) into a count of seconds.
    /// </summary>
    public static LanternPrompt PromptAt(
        in ObjectivePacket objective, long x, long y, uint self, long serverMs)
    {
        // A Ready lantern in reach wins over a nearer lantern in any other state.
        int ready = ReadyLantern(in objective, x, y);
        if (ready >= 0) return new LanternPrompt(LanternPromptKind.Ready, ready, 0);

        int near = Nearest(in objective, x, y, readyOnly: false);
        if (near < 0) return LanternPrompt.None;
        ObjectiveLantern lantern = objective.Lanterns[near];

        if (lantern.State == LanternState.Guarded)
            return new LanternPrompt(LanternPromptKind.Guarded, near, 0);
        // A lantern channelled by anyone other than this player, or by no one, offers a channel.
        if (lantern.Channeler != self)
            return new LanternPrompt(LanternPromptKind.Channel, near, 0);

        // Ticks become milliseconds at 20 ms each, and a deadline already past clamps to zero.
        // Seconds round up, so 1 ms left still shows 1. For example, end tick 600 is 12000 ms; at
        // serverMs 10500 the 1500 ms left shows as 2.
        long msLeft = Math.Max(0, lantern.ChannelEndTick * TickMs - serverMs);
        return new LanternPrompt(
            LanternPromptKind.OwnChannel, near, (int)((msLeft + 999) / 1000));
    }

    private static int Nearest(in ObjectivePacket objective, long x, long y, bool readyOnly)
    {
        // Only Light objectives carry lanterns. Every other kind reports none.
        if (objective.Kind != ObjectiveKind.Light) return -1;

        // Starting one past 2000² = 4,000,000 keeps a lantern exactly 2000 mm away in reach.
        long best = TouchMm * TouchMm + 1L;
        int nearest = -1;
        // This never reads more than four slots, whatever count the packet claims.
        for (int k = 0; k < objective.LanternCount && k < LanternSlots; k++)
        {
            ObjectiveLantern lantern = objective.Lanterns[k];
            // With readyOnly, anything not Ready is skipped. Otherwise only Lit lanterns are
            // skipped, since they have nothing left to prompt.
            if (readyOnly ? lantern.State != LanternState.Ready
                : lantern.State == LanternState.Lit) continue;
            long dx = lantern.X - x, dy = lantern.Y - y;
            long dsq = dx * dx + dy * dy;
            // The strict comparison keeps the lower index when two lanterns are equally near.
            if (dsq < best) { best = dsq; nearest = k; }
        }
        return nearest;
    }
}
