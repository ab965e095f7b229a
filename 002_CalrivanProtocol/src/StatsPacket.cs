/*
 * Serializes a character sheet as one packet. Write emits the type byte, the level byte, fourteen
 * varuints and the weight-class byte. Read takes the same fields in the same order, but starts at
 * Level, so its caller must already have consumed the type byte. Read rejects a weight class above
 * 2 and any bytes left over.
 */
using System;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>What the world says about its author: level, XP, the four stats, and the derived sheet.</summary>
public struct StatsPacket : IPacket<StatsPacket>
{
    /// <summary>
    /// Each of the fourteen uint varints is budgeted at five bytes, giving 1 + 1 + 70 + 1 = 73
    /// bytes.
    /// </summary>
    public const int MaxSize = 1 + 1 + 14 * 5 + 1;       // type + level + fourteen varints + weight class

    public byte Level;
    public uint Xp, XpToNext, Might, Finesse, Lore, Vigour;
    public uint HealthMax, StaminaMax, StaminaPerSecond, FocusCap, ArmourPerMille, Poise, RotResistance;
    public uint CritPerMille;
    public byte WeightClass;

    public static PacketType Type => PacketType.Stats;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.Stats);
        w.U8(Level);
        w.VarU(Xp); w.VarU(XpToNext);
        w.VarU(Might); w.VarU(Finesse); w.VarU(Lore); w.VarU(Vigour);
        w.VarU(HealthMax); w.VarU(StaminaMax); w.VarU(StaminaPerSecond); w.VarU(FocusCap);
        w.VarU(ArmourPerMille); w.VarU(Poise); w.VarU(RotResistance);
        w.VarU(CritPerMille);
        w.U8(WeightClass);
        return w.Position;
    }

    public static StatsPacket Read(ref WireReader r)
    {
        var p = new StatsPacket
        {
            Level = r.U8(),
            Xp = r.VarU(), XpToNext = r.VarU(),
            Might = r.VarU(), Finesse = r.VarU(), Lore = r.VarU(), Vigour = r.VarU(),
            HealthMax = r.VarU(), StaminaMax = r.VarU(), StaminaPerSecond = r.VarU(), FocusCap = r.VarU(),
            ArmourPerMille = r.VarU(), Poise = r.VarU(), RotResistance = r.VarU(),
            CritPerMille = r.VarU(),
            WeightClass = r.U8(),
        };
        // Only weight classes 0, 1 and 2 are accepted. This check runs before End, so a bad value
        // is reported as such rather than as trailing bytes.
        if (p.WeightClass > 2) throw new FormatException("bad weight class");
        r.End("stats");
        return p;
    }
}
