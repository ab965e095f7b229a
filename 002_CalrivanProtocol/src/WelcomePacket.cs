using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// The handshake: the server assigns the connection's one owned world entity (generation
/// included), the clock anchor, and the combat constants the client needs to count frames
/// the way the server does, windows in whole milliseconds.
///
/// Build (u8 length + that many ascii), then Epoch, then the admin flag trail the fixed
/// fields as an optional tail: the reader takes each only while bytes remain, so an older
/// packet that ends early leaves them empty or zero.
/// </summary>
public struct WelcomePacket : IPacket<WelcomePacket>
{
    public uint EntityIndex;
    public uint EntityGeneration;
    public uint Tick;
    public byte TickHz;
    public byte SnapshotHz;
    public ushort TelegraphTicks;
    public ushort IFrameMs;
    public ushort PerfectGuardMs;
    public ushort GuardCooldownMs;
    public ushort RewindCapMs;
    public ushort CommitWindowMs;

    /// <summary>The world map this server runs.</summary>
    public uint ZoneHash;

    /// <summary>
    /// The day-night cycle length and the offset into it.
    /// </summary>
    public uint DayCycleMs;
    public uint DayOffsetMs;

    /// <summary>The server's persistence generation. Optional tail after Build.</summary>
    public byte Epoch;

    /// <summary>The server's build string. Max 16 ascii characters on the wire; longer ones
    /// are cut, characters outside ascii travel as '?'.
    /// </summary>
    public string Build;

    /// <summary>
    /// Admin flag for the client. It is optional by length so older packets still read.
    /// </summary>
    public bool Admin;

    public static PacketType Type => PacketType.Welcome;
    public static int MaxBytes => MaxSize;
    /// <summary>
    /// 39 fixed bytes after the type, + build length byte + Epoch + Admin + 16 build bytes = 58.
    /// </summary>
    public const int MaxSize = 1 + 4 + 4 + 4 + 1 + 1 + 2 + 2 + 2 + 2 + 2 + 2 + 4 + 4 + 4 + 1 + 1 + 1 + MaxBuildLength;

    public const int MaxBuildLength = 16;

    public readonly int Write(Span<byte> dest)
    {
        var writer = new WireWriter(dest);
        writer.U8((byte)PacketType.Welcome);
        writer.U32(EntityIndex);
        writer.U32(EntityGeneration);
        writer.U32(Tick);
        writer.U8(TickHz);
        writer.U8(SnapshotHz);
        writer.U16(TelegraphTicks);
        writer.U16(IFrameMs);
        writer.U16(PerfectGuardMs);
        writer.U16(GuardCooldownMs);
        writer.U16(RewindCapMs);
        writer.U16(CommitWindowMs);
        writer.U32(ZoneHash);
        writer.U32(DayCycleMs);
        writer.U32(DayOffsetMs);
        var build = Build ?? "";
        // Builds longer than 16 characters are cut.
        var buildLength = Math.Min(build.Length, MaxBuildLength);
        writer.U8((byte)buildLength);
        // Each char is sent as one byte, with anything at 0x80 or above replaced by '?'. That
        // keeps byte count equal to char count.
        for (var i = 0; i < buildLength; i++) writer.U8(build[i] < (char)0x80 ? (byte)build[i] : (byte)'?');
        writer.U8(Epoch);
        writer.U8(Admin ? (byte)1 : (byte)0);
        return writer.Position;
    }

    public static WelcomePacket Read(ref WireReader r)
    {
        // Every fixed field must be present. Only the part after DayOffsetMs is optional.
        var message = ReadFixed(ref r);
        // Build is never null after Read, even when the tail is absent.
        message.Build = "";
        // Epoch is read only when Build was, and Admin only when Epoch was. A new tail field must
        // therefore go after Admin.
        if (r.Remaining > 0)
        {
            var length = r.U8();
            // A length over 16 rejects the packet even if enough bytes follow.
            if (length > MaxBuildLength) throw new FormatException("welcome build length");
            var chars = new char[length];
            // Each byte maps straight to the char of the same value.
            for (var i = 0; i < length; i++) chars[i] = (char)r.U8();
            message.Build = new string(chars);
            if (r.Remaining > 0) message.Epoch = r.U8();
            // Only bit 0 counts. The other bits of the byte are ignored.
            if (r.Remaining > 0) message.Admin = (r.U8() & 1) != 0;
        }
        // There is no end check here, so bytes after Admin are tolerated and a longer sender still
        // reads.
        return message;
    }

    private static WelcomePacket ReadFixed(ref WireReader r) => new()
    {
        EntityIndex = r.U32(),
        EntityGeneration = r.U32(),
        Tick = r.U32(),
        TickHz = r.U8(),
        SnapshotHz = r.U8(),
        TelegraphTicks = r.U16(),
        IFrameMs = r.U16(),
        PerfectGuardMs = r.U16(),
        GuardCooldownMs = r.U16(),
        RewindCapMs = r.U16(),
        CommitWindowMs = r.U16(),
        ZoneHash = r.U32(),
        DayCycleMs = r.U32(),
        DayOffsetMs = r.U32(),
    };
}
