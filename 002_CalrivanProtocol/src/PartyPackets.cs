/*
 * Encodes the party wire: roster rows, the roster packet with its leader index, per-member health,
 * the vitals packet, and player reports with their result codes and display lines. Row types write
 * and read themselves on a shared writer and reader, and packets carry them in counted lists
 * capped at four members. Reads check ranges that the writers do not check, such as the leader
 * index and a health percent above 100.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>One party roster row; <see cref="NoEntity"/> marks a member without an entity.</summary>
public struct PartyMember : IWireItem<PartyMember>
{
    /// <summary>
    /// The all-ones value stands for no entity and goes out through VarU like any other id.
    /// </summary>
    public const uint NoEntity = uint.MaxValue;

    public ulong CharacterId;
    public uint Entity;
    public byte Level;
    public byte WeightClass;
    public bool Online;
    public uint Place;
    public string Name;

    /// <summary>
    /// The field order here must match Read exactly; the name goes last, through Nickname.
    /// </summary>
    public readonly void Write(ref WireWriter w)
    {
        w.U64(CharacterId);
        w.VarU(Entity);
        w.U8(Level);
        w.U8(WeightClass);
        w.Bool(Online);
        w.U32(Place);
        Nickname.Write(ref w, Name);
    }

    public static PartyMember Read(ref WireReader r) => new()
    {
        CharacterId = r.U64(),
        Entity = r.VarU(),
        Level = r.U8(),
        WeightClass = r.U8(),
        Online = r.Bool(),
        Place = r.U32(),
        Name = Nickname.Decode(Nickname.ReadBytes(ref r)),
    };
}

/// <summary>Server->client party roster. <see cref="Invite"/> marks a pending invite;
/// <see cref="Leader"/> indexes the leader in Members. Up to 284 bytes at the cap.</summary>
public struct PartyStatePacket : IPacket<PartyStatePacket>
{
    public const int MaxMembers = 4;
    /// <summary>
    /// Each row is 8 + up to 5 + 1 + 1 + 1 + 4 = 20 fixed bytes, which leaves 49 of the 69 for the
    /// encoded name.
    /// </summary>
    public const int MaxEntrySize = 69;
    /// <summary>
    /// The tag, party id, invite flag, leader and the member list's count byte take 8, and four
    /// full rows take 276, for 284.
    /// </summary>
    public const int MaxSize = 1 + 4 + 1 + 1 + 1 + MaxMembers * MaxEntrySize;

    public uint PartyId;
    public bool Invite;
    public byte Leader;
    public PartyMember[] Members;

    public static PacketType Type => PacketType.PartyState;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.PartyState);
        w.U32(PartyId);
        w.Bool(Invite);
        w.U8(Leader);
        w.List(Members, MaxMembers);
        return w.Position;
    }

    public static PartyStatePacket Read(ref WireReader r)
    {
        var packet = new PartyStatePacket
        {
            PartyId = r.U32(),
            Invite = r.Bool(),
            Leader = r.U8(),
        };
        packet.Members = r.List<PartyMember>(MaxMembers, "party member");
        // The leader must index a real member: with 3 members, Leader 3 is refused. An empty
        // roster skips the check, so any Leader value passes.
        if (packet.Members.Length != 0 && packet.Leader >= packet.Members.Length)
            throw new FormatException("bad party leader");
        r.End("party state");
        return packet;
    }
}

/// <summary>characterId(8) + hp(1) + down(1): one member's health.</summary>
public struct PartyVital : IWireItem<PartyVital>
{
    public ulong CharacterId;
    public byte HealthPercent;
    public bool Down;

    public readonly void Write(ref WireWriter w)
    {
        w.U64(CharacterId);
        w.U8(HealthPercent);
        w.Bool(Down);
    }

    public static PartyVital Read(ref WireReader r)
    {
        var vital = new PartyVital { CharacterId = r.U64(), HealthPercent = r.U8(), Down = r.Bool() };
        // Only 0 to 100 is accepted on read; Write sends whatever byte the field holds.
        if (vital.HealthPercent > 100) throw new FormatException("bad health percent");
        return vital;
    }
}

/// <summary>Server->client party health. Up to 42 bytes at the cap.</summary>
public struct PartyVitalsPacket : IPacket<PartyVitalsPacket>
{
    /// <summary>
    /// The tag, the count byte and four 10-byte vitals make 42.
    /// </summary>
    public const int MaxSize = 1 + 1 + PartyStatePacket.MaxMembers * 10;

    public PartyVital[] Vitals;

    public static PacketType Type => PacketType.PartyVitals;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.PartyVitals);
        w.List(Vitals, PartyStatePacket.MaxMembers);
        return w.Position;
    }

    public static PartyVitalsPacket Read(ref WireReader r)
    {
        var packet = new PartyVitalsPacket { Vitals = r.List<PartyVital>(PartyStatePacket.MaxMembers, "vitals") };
        r.End("party vitals");
        return packet;
    }
}

/// <summary>Names for player report reasons.</summary>
public static class PlayerReportReasons
{
    /// <summary>
    /// Any reason not listed, including an out-of-range cast value, is named other.
    /// </summary>
    public static string Name(PlayerReportReason reason) => reason switch
    {
        PlayerReportReason.Harassment => "harassment",
        PlayerReportReason.Cheating => "cheating",
        PlayerReportReason.Name => "name",
        PlayerReportReason.Spam => "spam",
        _ => "other",
    };
}

/// <summary>The player report result codes and the line the client shows for each.</summary>
public static class PlayerReportCodes
{
    public const string Sent = "report.sent";
    public const string Self = "report.self";
    public const string Rate = "report.rate";
    public const string Unknown = "report.unknown";
    public const string Off = "report.off";

    /// <summary>
    /// The code is matched by value against the constants above; an unknown or null code gets the
    /// generic failure line.
    /// </summary>
    public static string Line(string code) => code switch
    {
        Sent => "Report sent. Thank you: a moderator will read it.",
        Self => "You cannot report yourself.",
        Rate => "You have sent too many reports. Try again later.",
        Unknown => "That player could not be found.",
        Off => "Reports are not taken right now.",
        _ => "Report not sent.",
    };
}

/// <summary>
/// Client report intent; the reason travels in the intent header's op byte.
/// </summary>
public struct PlayerReportPacket : IPacket<PlayerReportPacket>
{
    // type + seq + reason + characterId(8).
    public const int MaxSize = 1 + 2 + 1 + 8;

    public ushort Seq;
    public PlayerReportReason Reason;
    public ulong CharacterId;

    public static PacketType Type => PacketType.PlayerReport;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        IntentHeader.Write(ref w, Type, Seq, (byte)Reason);
        w.U64(CharacterId);
        return w.Position;
    }

    public static PlayerReportPacket Read(ref WireReader r)
    {
        // With lastOp 5, reasons 1 to 5 are accepted, and 0 or anything above 5 is refused before
        // the character id is read.
        var header = IntentHeader.Read(ref r, 5, "player report");
        var packet = new PlayerReportPacket { Seq = header.Seq, Reason = (PlayerReportReason)header.Op, CharacterId = r.U64() };
        r.End("player report");
        return packet;
    }
}

/// <summary>
/// Report outcome: the tag, the sequence, then a short code string such as one of the
/// PlayerReportCodes values.
/// </summary>
public struct PlayerReportResultPacket : IPacket<PlayerReportResultPacket>
{
    // type + seq + code length byte + ≤48 code bytes.
    public const int MaxSize = 1 + 2 + 1 + 48;

    public ushort Seq;
    public string Code;

    public static PacketType Type => PacketType.PlayerReportResult;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)Type);
        w.U16(Seq);
        WireExt.Code(ref w, Code);
        return w.Position;
    }

    public static PlayerReportResultPacket Read(ref WireReader r)
    {
        // There is no op check here, because this packet does not use IntentHeader; the code is
        // read right after the sequence.
        var packet = new PlayerReportResultPacket { Seq = r.U16(), Code = WireExt.Code(ref r) };
        r.End("player report result");
        return packet;
    }
}
