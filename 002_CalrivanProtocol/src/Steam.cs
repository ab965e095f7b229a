/*
 * Holds two client packets. SteamLoginRequest is packed by hand with little-endian
 * BinaryPrimitives: the type byte at offset 0, the world id at 1, the app id at 5, the ticket
 * length at 9, and the ticket from offset 11. ToBytes throws on an empty or over-long ticket,
 * while TryRead returns false on any framing mismatch. TalentIntentPacket goes through the
 * WireWriter/WireReader pair and throws on an op or kind past its last accepted value.
 */
using System;
using System.Buffers.Binary;
using Obririx.Net;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// A Steam login: the world, the app id and the session ticket. The ticket rides its own packet
/// because it is large and only wanted once, at the front door: a type byte, the world id, the app
/// id, the ticket length, then the ticket.
/// </summary>
public struct SteamLoginRequest
{
    public const string Identity = "hearthgrove";
    public const int MaxTicketBytes = 1024;
    /// <summary>
    /// 1 + 4 + 4 + 2 = 11 bytes before the ticket.
    /// </summary>
    const int HeaderSize = 1 + sizeof(int) + sizeof(uint) + sizeof(ushort);

    public int WorldId;
    public uint AppId;
    public byte[] Ticket;

    public static bool Is(ReadOnlySpan<byte> proof) => proof.Length > 0 && proof[0] == (byte)PacketType.SteamLogin;

    public readonly byte[] ToBytes()
    {
        // The 1024-byte cap keeps the ticket length within the ushort written at offset 9.
        if (Ticket is not { Length: > 0 and <= MaxTicketBytes }) throw new InvalidOperationException("Steam ticket missing or too long");
        var bytes = new byte[HeaderSize + Ticket.Length];
        bytes[0] = (byte)PacketType.SteamLogin;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(1), WorldId);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(5), AppId);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(9), (ushort)Ticket.Length);
        Ticket.CopyTo(bytes, HeaderSize);
        return bytes;
    }

    public static bool TryRead(ReadOnlySpan<byte> src, out SteamLoginRequest r)
    {
        r = default;
        // Using <= rejects a header-only packet, since a ticket needs at least one byte. It also
        // guarantees the length read at offset 9 is in range.
        if (src.Length <= HeaderSize || !Is(src)) return false;
        var length = BinaryPrimitives.ReadUInt16LittleEndian(src[9..]);
        // The packet must end exactly at the ticket's end. For example, a 300-byte ticket needs
        // exactly 311 bytes, so trailing bytes fail.
        if (length is 0 or > MaxTicketBytes || src.Length != HeaderSize + length) return false;
        r.WorldId = BinaryPrimitives.ReadInt32LittleEndian(src[1..]);
        r.AppId = BinaryPrimitives.ReadUInt32LittleEndian(src[5..]);
        // ToArray copies the ticket out, so the request does not refer to the caller's buffer.
        r.Ticket = src[HeaderSize..].ToArray();
        return true;
    }
}

public struct TalentIntentPacket : IPacket<TalentIntentPacket>
{
    /// <summary>
    /// Type, seq (2), op, arg, kind and value (4) make 10 bytes.
    /// </summary>
    public const int MaxSize = 1 + 2 + 1 + 1 + 1 + 4;

    public ushort Seq;
    public TalentOp Op;
    public byte Arg;
    public AbilityKind Kind;
    public uint Value;

    public static PacketType Type => PacketType.TalentIntent;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.TalentIntent);
        w.U16(Seq);
        w.U8((byte)Op);
        w.U8(Arg);
        w.U8((byte)Kind);
        w.U32(Value);
        return w.Position;
    }

    public static TalentIntentPacket Read(ref WireReader r)
    {
        var p = new TalentIntentPacket
        {
            Seq = r.U16(),
            Op = (TalentOp)r.U8(),
            Arg = r.U8(),
            Kind = (AbilityKind)r.U8(),
            Value = r.U32(),
        };
        // The enums are compared numerically, so TalentOp.Last and AbilityKind.RuneSocket mark the
        // highest accepted values.
        if (p.Op > TalentOp.Last || p.Kind > AbilityKind.RuneSocket) throw new FormatException("talent intent");
        r.End("talent intent");
        return p;
    }
}
