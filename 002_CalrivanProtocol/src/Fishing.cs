using Obririx.Net;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// Fishing: the reel arrives WITH the cast, so the hook-up never waits on a round trip and the client ticks the
/// same <see cref="FishReel"/> the server does - which is what makes the result packet a record of a play rather
/// than a verdict.
/// Server->client only, like gather progress.
/// </summary>
public struct FishCastPacket : IPacket<FishCastPacket>
{
    // Opcode + (U16 + U32 + U32 + U32 + U8 + 3 x U8).
    public const int MaxSize = 1 + 2 + 4 + 4 + 4 + 1 + 1 + 1 + 1;

    public ushort Spot;
    public uint Fish;
    public uint Seed;
    public uint CastMs;
    public FishBehaviour Behaviours;
    public byte Need;
    public byte EaseMs;
    public byte TensionMax;

    /// <summary>The reducer's parameters, rebuilt on the client so the same ticks replay everything.</summary>
    public readonly FishSetup Setup => new(Seed, CastMs, Behaviours, Need, EaseMs, TensionMax);

    /// <summary>
    /// Outside a checked context, these casts keep only the low bits. A Need of 256 would go out as
    /// 0, which Read then refuses.
    /// </summary>
    public static FishCastPacket Of(int spot, uint fish, FishSetup s) => new()
    {
        Spot = (ushort)spot, Fish = fish, Seed = s.Seed, CastMs = (uint)s.CastMs,
        Behaviours = s.Behaviours, Need = (byte)s.Need, EaseMs = (byte)s.EaseMs,
        TensionMax = (byte)s.TensionMax,
    };

    public static PacketType Type => PacketType.FishCast;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.FishCast);
        w.U16(Spot);
        w.U32(Fish);
        w.U32(Seed);
        w.U32(CastMs);
        // Behaviours travels as a single byte, so only its low eight flag bits survive.
        w.U8((byte)Behaviours);
        w.U8(Need);
        w.U8(EaseMs);
        w.U8(TensionMax);
        return w.Position;
    }

    public static FishCastPacket Read(ref WireReader r)
    {
        var p = new FishCastPacket
        {
            Spot = r.U16(),
            Fish = r.U32(),
            Seed = r.U32(),
            CastMs = r.U32(),
            Behaviours = (FishBehaviour)r.U8(),
            Need = r.U8(),
            EaseMs = r.U8(),
            TensionMax = r.U8(),
        };
        // Write checks none of these rules, so a cast that breaks them is caught only where it is
        // received.
        if (p.Behaviours == 0 || p.Need == 0 || p.TensionMax == 0 || p.EaseMs > 120)
            throw new FormatException("fish cast");
        r.End("fish cast");
        return p;
    }
}

/// <summary>Everything that resolved a catch, looped back to its anglers so each client names them.</summary>
public struct FishCaughtPacket : IPacket<FishCaughtPacket>
{
    // Opcode + (VarU + U8 + U32 + U8 + U8).
    public const int MaxSize = 1 + 5 + 1 + 4 + 1 + 1;

    public uint Angler;
    public byte AnglerGen;
    public uint Fish;
    public byte SizeCm;
    public bool Perfect;

    public static PacketType Type => PacketType.FishCaught;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.FishCaught);
        // A varint takes 1 to 5 bytes for a uint, which is why MaxSize counts 5.
        w.VarU(Angler);
        w.U8(AnglerGen);
        w.U32(Fish);
        w.U8(SizeCm);
        w.U8(Perfect ? (byte)1 : (byte)0);
        return w.Position;
    }

    public static FishCaughtPacket Read(ref WireReader r)
    {
        // Any non-zero byte reads as Perfect, and Write only ever sends 0 or 1.
        var p = new FishCaughtPacket { Angler = r.VarU(), AnglerGen = r.U8(), Fish = r.U32(), SizeCm = r.U8(), Perfect = r.U8() != 0 };
        r.End("fish caught");
        return p;
    }
}

/// <summary>The verdict + loot, sent at resolve time. The client plays through it first and the two agree by ticking
/// the same reducer on the same inputs.</summary>
public struct FishResultPacket : IPacket<FishResultPacket>
{
    /// <summary>
    /// Worked: 1 opcode + 4×1 + 4 judged + 4 fish + 3×1 + 4 item + 1 count + 2 coins = 23 bytes.
    /// </summary>
    public const int MaxSize = 1 + 1 + 1 + 1 + 1 + 4 + 4 + 1 + 1 + 1 + 4 + 1 + 2;

    public FishOutcome Outcome;
    public ReelGrade Grade;
    public byte Progress;
    public byte Tension;
    public uint JudgedMs;
    public uint Fish;
    public byte SizeCm;
    public bool Perfect;
    /// <summary>How the reel ended (<see cref="FishReel.Stop"/>). RENDER-ONLY.</summary>
    public FishStop Stop;
    /// <summary>The item found with the fish, 0 = none.</summary>
    public uint FoundItem;
    public byte FoundCount;
    public ushort FoundCoins;

    public static PacketType Type => PacketType.FishResult;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.FishResult);
        w.U8((byte)Outcome);
        w.U8((byte)Grade);
        w.U8(Progress);
        w.U8(Tension);
        w.U32(JudgedMs);
        w.U32(Fish);
        w.U8(SizeCm);
        w.U8(Perfect ? (byte)1 : (byte)0);
        w.U8((byte)Stop);
        w.U32(FoundItem);
        w.U8(FoundCount);
        w.U16(FoundCoins);
        return w.Position;
    }

    public static FishResultPacket Read(ref WireReader r)
    {
        var p = new FishResultPacket
        {
            Outcome = (FishOutcome)r.U8(),
            Grade = (ReelGrade)r.U8(),
            Progress = r.U8(),
            Tension = r.U8(),
            JudgedMs = r.U32(),
            Fish = r.U32(),
            SizeCm = r.U8(),
            Perfect = r.U8() != 0,
            Stop = (FishStop)r.U8(),
            FoundItem = r.U32(),
            FoundCount = r.U8(),
            FoundCoins = r.U16(),
        };
        // Only upper bounds are checked. Each value is compared as a byte, so nothing below zero
        // can arrive.
        if ((byte)p.Outcome > (byte)FishOutcome.Stop || (byte)p.Grade > (byte)ReelGrade.Perfect
            || (byte)p.Stop > (byte)FishStop.Idle)
            throw new FormatException("fish result");
        r.End("fish result");
        return p;
    }
}

/// <summary>One line of the fish log: the personal best + capture count + perfect count for a fish.</summary>
public readonly record struct FishLogLine(uint Fish, int Count, int BestCm, int Perfects, bool Seen);
