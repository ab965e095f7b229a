/*
 * Serializes one player's own state for a Snapshot packet as a fixed 65-byte block and parses it
 * back. Write pushes every field through a WireWriter in a set order, and Read pulls them from a
 * WireReader in that same order. The two field sequences must stay in step, because nothing on the
 * wire marks where a field begins. The Flags and Flags2 bytes pack several small values, which are
 * read out with the masks and shifts declared as constants here.
 */
using System;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>Fixed-size own-player state block within a Snapshot packet (65 bytes).</summary>
public struct OwnState
{
    /// <summary>
    /// Sum of the encoded field widths: the fixed-size fields come to 65 bytes, so adding, removing
    /// or resizing a field means updating this constant, Write and Read together.
    /// </summary>
    public const int Size = 65;

    public int X;
    public int Y;
    public byte Facing;
    public short IntentVx;
    public short IntentVy;
    public byte DodgeTicksLeft;
    public byte DodgeCooldownTicksLeft;
    public short DodgeVx;
    public short DodgeVy;
    public byte GuardUpTicks;
    public byte StaggerTicksLeft;
    public ushort NewestInputSeq;
    public ushort HoldMs;

    /// <summary>bit0 starved, bit1 last-input-acked-this-snapshot, bit2 downed, bits3-4 current swing combo step.</summary>
    public byte Flags;

    /// <summary>
    /// Signed, but sent as a raw byte: Write casts -1 to 0xFF and Read casts 0xFF back to -1, so
    /// the full range -128..127 survives the round trip.
    /// </summary>
    public sbyte Stamina;

    public byte RegenTicksLeft;

    public byte ComboTicksLeft;

    public ushort RiseMsLeft;

    public byte SwapTicksLeft;

    public byte DrawTicks;

    public byte Rhythm;

    public byte BowReadyTicksLeft;

    public byte GuardTicksLeft;

    public byte GuardReadyTicksLeft;

    public byte ActionEvents;

    /// <summary>bit0 two-handed, bit2 sprint, bits3-4 sprint lockout, bit5 chased, bit6 charged, bit7 guard held.</summary>
    public byte Flags2;

    public uint Coins;

    public ushort Focus;

    public byte FoodLeft;

    public byte Work;

    public byte WarpSeq;

    public ushort RuneReadyTicks0;
    public ushort RuneReadyTicks1;

    public byte EatTicksLeft;

    public byte BashReadyTicksLeft;

    public ushort RuneReadyTicks2;

    public byte DashTicksLeft;

    public short DashVx;
    public short DashVy;

    public byte RollExitTicksLeft;

    public byte GaleTicksLeft;

    public ushort GalePerMille;

    public const byte FlagStarved = 0x01;
    public const byte FlagAcked = 0x02;
    public const byte FlagDown = 0x04;
    public const int ComboStepShift = 3;
    /// <summary>
    /// Evaluates to 0x18; the combo step is (Flags &amp; ComboStepMask) &gt;&gt; ComboStepShift, so
    /// Flags 0x10 gives step 2.
    /// </summary>
    public const byte ComboStepMask = 0x03 << ComboStepShift;
    public const byte FlagCanRise = 0x20;
    public const byte FlagBow = 0x40;
    public const byte FlagDrawing = 0x80;

    public const byte Flag2TwoHanded = 1 << 0;
    /// <summary>
    /// Covers bits 0 and 1, so it includes the Flag2TwoHanded bit.
    /// </summary>
    public const byte Flag2MovesetMask = 0x03;
    public const byte Flag2Sprint = 1 << 2;
    public const int Flag2SprintLockShift = 3;
    /// <summary>
    /// Also 0x18: the lockout value is (Flags2 &amp; Flag2SprintLockMask) &gt;&gt; 3, in the range
    /// 0..3.
    /// </summary>
    public const byte Flag2SprintLockMask = 0x03 << Flag2SprintLockShift;
    public const byte Flag2Chased = 1 << 5;
    public const byte Flag2Charged = 1 << 6;
    public const byte Flag2GuardHeld = 1 << 7;

    /// <summary>
    /// Writes fields from the start of dest and returns the writer's final position, which is Size
    /// once every field is written; dest needs at least Size bytes.
    /// </summary>
    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        // The casts keep the bit pattern, so negative coordinates come back exactly through Read's
        // (int) cast.
        w.U32((uint)X);
        w.U32((uint)Y);
        w.U8(Facing);
        w.I16(IntentVx);
        w.I16(IntentVy);
        w.U8(DodgeTicksLeft);
        w.U8(DodgeCooldownTicksLeft);
        w.I16(DodgeVx);
        w.I16(DodgeVy);
        w.U8(GuardUpTicks);
        w.U8(StaggerTicksLeft);
        w.U16(NewestInputSeq);
        w.U16(HoldMs);
        w.U8(Flags);
        w.U8((byte)Stamina);
        w.U8(RegenTicksLeft);
        w.U8(ComboTicksLeft);
        w.U16(RiseMsLeft);
        w.U8(SwapTicksLeft);
        w.U8(DrawTicks);
        w.U8(Rhythm);
        w.U8(BowReadyTicksLeft);
        w.U8(GuardTicksLeft);
        w.U8(GuardReadyTicksLeft);
        w.U8(ActionEvents);
        w.U8(Flags2);
        w.U32(Coins);
        w.U16(Focus);
        w.U8(FoodLeft);
        w.U8(Work);
        w.U8(WarpSeq);
        w.U16(RuneReadyTicks0);
        w.U16(RuneReadyTicks1);
        w.U8(EatTicksLeft);
        w.U8(BashReadyTicksLeft);
        w.U16(RuneReadyTicks2);
        w.U8(DashTicksLeft);
        w.I16(DashVx);
        w.I16(DashVy);
        w.U8(RollExitTicksLeft);
        w.U8(GaleTicksLeft);
        w.U16(GalePerMille);
        return w.Position;
    }

    /// <summary>
    /// Rebuilds the struct in the exact order Write used; any reordering on one side silently
    /// shifts every later field.
    /// </summary>
    public static OwnState Read(ReadOnlySpan<byte> src)
    {
        // Requires exactly Size bytes, so a short or padded block is rejected with FormatException
        // rather than partly parsed.
        if (src.Length != Size) throw new FormatException("own state size");
        var r = new WireReader(src);
        return new OwnState
        {
            X = (int)r.U32(),
            Y = (int)r.U32(),
            Facing = r.U8(),
            IntentVx = r.I16(),
            IntentVy = r.I16(),
            DodgeTicksLeft = r.U8(),
            DodgeCooldownTicksLeft = r.U8(),
            DodgeVx = r.I16(),
            DodgeVy = r.I16(),
            GuardUpTicks = r.U8(),
            StaggerTicksLeft = r.U8(),
            NewestInputSeq = r.U16(),
            HoldMs = r.U16(),
            Flags = r.U8(),
            Stamina = (sbyte)r.U8(),
            RegenTicksLeft = r.U8(),
            ComboTicksLeft = r.U8(),
            RiseMsLeft = r.U16(),
            SwapTicksLeft = r.U8(),
            DrawTicks = r.U8(),
            Rhythm = r.U8(),
            BowReadyTicksLeft = r.U8(),
            GuardTicksLeft = r.U8(),
            GuardReadyTicksLeft = r.U8(),
            ActionEvents = r.U8(),
            Flags2 = r.U8(),
            Coins = r.U32(),
            Focus = r.U16(),
            FoodLeft = r.U8(),
            Work = r.U8(),
            WarpSeq = r.U8(),
            RuneReadyTicks0 = r.U16(),
            RuneReadyTicks1 = r.U16(),
            EatTicksLeft = r.U8(),
            BashReadyTicksLeft = r.U8(),
            RuneReadyTicks2 = r.U16(),
            DashTicksLeft = r.U8(),
            DashVx = r.I16(),
            DashVy = r.I16(),
            RollExitTicksLeft = r.U8(),
            GaleTicksLeft = r.U8(),
            GalePerMille = r.U16(),
        };
    }
}
