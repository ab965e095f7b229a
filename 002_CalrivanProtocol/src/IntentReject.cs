using Obririx.Net;

namespace Calrivan.Protocol;

/// The fixed-width string a protocol may carry: a failure code.
public static class WireExt
{
    /// <summary>
    /// Failure codes are capped at 48 bytes on the wire.
    /// </summary>
    public const int MaxCodeBytes = 48;
    public static void Code(this ref WireWriter w, string code) => w.Code(code, MaxCodeBytes);
    public static string Code(this ref WireReader r) => r.Code(MaxCodeBytes);
}

// Server → client. Rejected intents are never silent.
public struct IntentRejectPacket : IPacket<IntentRejectPacket>
{
    /// <summary>
    /// 53 bytes with the longest code.
    /// </summary>
    public const int MaxSize = 1 + 1 + 2 + 1 + WireExt.MaxCodeBytes;

    public static PacketType Type => PacketType.IntentReject;
    public static int MaxBytes => MaxSize;

    /// What was refused, by its own type byte.
    public PacketType Intent;
    public ushort Seq;
    public string Code;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.IntentReject);
        // The refused intent's own type byte; Read casts any byte back without a range check.
        w.U8((byte)Intent);
        w.U16(Seq);
        w.Code(Code);
        return w.Position;
    }

    public static IntentRejectPacket Read(ref WireReader r)
    {
        var v = new IntentRejectPacket { Intent = (PacketType)r.U8(), Seq = r.U16(), Code = r.Code() };
        r.End("intent reject");
        return v;
    }
}
