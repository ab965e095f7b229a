using System.Collections.Generic;
using Calrivan.Client.Net.Marks;
using Calrivan.ClientCore;

namespace Calrivan.Client.Net;

/// <summary>The parts every <see cref="NetSimHost"/> runs, added by its constructor.</summary>
public static class NetSimParts
{
    public static void AddDefaults(NetSimHost host)
    {
        host.AddPart(new PressLogPart());
        host.AddPart(new RuneFoodKeysPart());
        host.AddPart(new MarkPart());
        host.AddPart(new AppearanceSendPart());
        host.AddPart(new CrashPart());
    }
}

/// <summary>One defensive press, stamped on the threat clock the monsters' strikes are judged on.</summary>
public readonly record struct Press(PressKind Kind, long ThreatMs);

/// <summary>
/// The presses the player made, kept so a strike can be read against them: did a dodge or guard
/// come before it, and how long after it did one come too late.
/// </summary>
public sealed class PressLog
{
    /// <summary>The newest presses of each kind that are kept.</summary>
    public const int Keep = 32;

    readonly List<long>[] _at = [new(), new(), new()];
    readonly long[] _counts = new long[3];

    public void Add(PressKind kind, long threatMs)
    {
        var list = _at[(int)kind];
        if (list.Count == Keep) list.RemoveAt(0);
        list.Add(threatMs);
        _counts[(int)kind]++;
    }

    /// <summary>Every press of the kind so far.</summary>
    public long Count(PressKind kind) => _counts[(int)kind];

    /// <summary>The newest press of the kind at or before <paramref name="atMs"/>.</summary>
    public bool Last(PressKind kind, long atMs, out Press press)
    {
        var list = _at[(int)kind];
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (list[i] > atMs) continue;
            press = new Press(kind, list[i]);
            return true;
        }
        press = default;
        return false;
    }
}

/// <summary>Records each dodge, attack and guard edge of the frame as read, before the client takes it.</summary>
public sealed class PressLogPart : INetSimPart
{
    public PressLog Log { get; } = new();

    public NetSimPhase Phase => NetSimPhase.BeforeClientUpdate;

    public void Update(long nowMs, in ControlFrame frame, GameClient client)
    {
        if (!frame.Dodge && !frame.Attack && !frame.Guard) return;
        var threatMs = client.ThreatTime(nowMs);
        if (frame.Dodge) Log.Add(PressKind.Dodge, threatMs);
        if (frame.Attack) Log.Add(PressKind.Attack, threatMs);
        if (frame.Guard) Log.Add(PressKind.Guard, threatMs);
    }
}
