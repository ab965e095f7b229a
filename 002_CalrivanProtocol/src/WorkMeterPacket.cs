using System;
using Obririx.Net;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>Server → everyone: a tool is running — its verb, its node, and the fixed window
/// timeline shared with the swings of that run. Ten bytes. Work == WorkKind.None clears.
/// Swing grades travel in SwingResultPacket, private to the swinger.</summary>
public struct WorkMeterPacket : IPacket<WorkMeterPacket>
{
    public static PacketType Type => PacketType.WorkMeter;
    public WorkKind Work;
    public ushort Node;
    public uint StartMs;           // the run's task window begins (fixed clock)
    public byte Progress;          // cuts so far
    public GatherStop Stop;

    /// <summary>
    /// 1 type + 1 work + 2 node + 4 start + 1 progress + 1 stop = 10.
    /// </summary>
    public const int MaxSize = 10;
    public static int MaxBytes => MaxSize;
    public readonly bool Running => Work != WorkKind.None;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.WorkMeter);
        w.U8((byte)Work); w.U16(Node); w.U32(StartMs); w.U8(Progress); w.U8((byte)Stop);
        return w.Position;
    }

    public static WorkMeterPacket Read(ref WireReader r)
    {
        var p = new WorkMeterPacket { Work = (WorkKind)r.U8(), Node = r.U16(), StartMs = r.U32(), Progress = r.U8(), Stop = (GatherStop)r.U8() };
        // WorkKind.Last and Depleted are treated as the highest values; anything past them is
        // refused. Node and Progress are not range-checked.
        if ((int)p.Work > (int)WorkKind.Last || (int)p.Stop > (int)GatherStop.Depleted) throw new FormatException("work meter");
        r.End("work meter");
        return p;
    }
}

/// <summary>Server → the swinging client only: the judgment of that player's hit, for their
/// own meter — grade tints the window the server already sent. 7 bytes.</summary>
public struct SwingResultPacket : IPacket<SwingResultPacket>
{
    public static PacketType Type => PacketType.SwingResult;
    public SwingGrade Grade;
    public byte Progress;
    public uint JudgedMs;

    /// <summary>
    /// 1 type + 1 grade + 1 progress + 4 judged time = 7.
    /// </summary>
    public const int MaxSize = 7;
    public static int MaxBytes => 7;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.SwingResult);
        w.U8((byte)Grade); w.U8(Progress); w.U32(JudgedMs);
        return w.Position;
    }

    public static SwingResultPacket Read(ref WireReader r)
    {
        var p = new SwingResultPacket { Grade = (SwingGrade)r.U8(), Progress = r.U8(), JudgedMs = r.U32() };
        // Miss is the highest grade accepted.
        if ((int)p.Grade > (int)SwingGrade.Miss) throw new FormatException("swing grade");
        r.End("swing result");
        return p;
    }
}
