namespace Calrivan.Protocol;

/// <summary>One entity on the wire. Position is quantized on x/y; facing, stage and level
/// ride Aux/Facing/Flags and the other bytes of the record.</summary>
public struct EntityState
{
    public uint Id;
    public ushort Qx, Qy;   // mm
    public byte Kind;
    public byte Flags;      // attributes (Calrivan.Protocol.Entity*), never motion the client predicts
    public byte Hp;
    public byte Facing;     // see PlayerFacing
    public byte Gen;        // reuse generation of Id
    public byte Aux;        // class-defined extra
    public byte Aim;        // see EntityAim
    public byte Flags2;     // Calrivan.Protocol.EntityFlags2: dodge kind | reviving | target | channel | brand | moveset
    public uint TargetId;   // Flags2 HasTarget: whom the channel strikes
    public byte Work;       // EntityWork.Pack: verb in the low 5 bits, the warp in the high 3
    public byte Warp;
    public byte Age;

    /// <summary>True when the two carry the same data on the wire, ignoring Age — the codec's
    /// change test.</summary>
    public readonly bool SameOnWire(in EntityState o) =>
        Id == o.Id && Qx == o.Qx && Qy == o.Qy && Kind == o.Kind && Flags == o.Flags && Hp == o.Hp
        && Facing == o.Facing && Gen == o.Gen && Aux == o.Aux && Aim == o.Aim && Flags2 == o.Flags2
        && TargetId == o.TargetId && Work == o.Work && Warp == o.Warp;

    public readonly override string ToString() => $"#{Id}g{Gen} k{Kind} ({Qx},{Qy}) f{Flags} hp{Hp} o{Facing} a{Aux} h{Aim} f2{Flags2} t{TargetId} w{Work}/{Warp}";
}

/// <summary>U8 Work: the verb in the low bits, the warp in the high ones.</summary>
public static class EntityWork
{
    /// <summary>
    /// Verb takes 5 bits (0..31), warp 3 bits (0..7).
    /// </summary>
    public const byte KindMask = (1 << 5) - 1;
    public const int WarpShift = 5;
    public const byte WarpMask = 0b111;
    /// <summary>
    /// Out-of-range inputs are truncated, not rejected: warp 9 stores as 1. Pack(3, 5) = 3 | 5
    /// &lt;&lt; 5 = 163.
    /// </summary>
    public static byte Pack(byte work, byte warp) => (byte)((work & KindMask) | ((warp & WarpMask) << WarpShift));
    /// <summary>
    /// Shifting a byte right by 5 leaves only the warp bits, so no mask is needed.
    /// </summary>
    public static void Unpack(byte b, out byte work, out byte warp) => (work, warp) = ((byte)(b & KindMask), (byte)(b >> WarpShift));
}

/// <summary>U8 Aim: targeting, rendering-only — carried only when the low three flag bits are set.</summary>
public static class EntityAim
{
    /// <summary>
    /// Aim is present only when one of flag bits 0..2 is set. A writer and a reader must apply the
    /// same test.
    /// </summary>
    public static bool Carries(byte flags) => (flags & 0b111) != 0;
}

/// <summary>U8 Flags2: dodge kind, revive and target state, channel, brand and moveset bits.</summary>
public static class EntityFlags2
{
    public const byte DodgeKindMask = 0b11;  // the sim's DodgeKind low bits
    public const byte Reviving = 1 << 2;     // a corpse mid-channel: the revive chant is running
    public const byte HasTarget = 1 << 3;    // the channel names a strike target (see TargetId)
    public const byte ReviveChannel = 1 << 4;
    public const byte Brand = 1 << 5;        // wears the brand mark
    public const int MovesetShift = 6;       // weapon moveset bits
    /// <summary>
    /// TwoHanded and Staff are the two bits of this field: (f2 &amp; MovesetMask) &gt;&gt;
    /// MovesetShift reads 1 for TwoHanded and 2 for Staff.
    /// </summary>
    public const byte MovesetMask = 0b11 << MovesetShift;
    public const byte TwoHanded = 1 << 6;    // two-handed reach appendage
    public const byte Staff = 1 << 7;        // thrust appendage

    public const int MonsterLobShift = 4;

    /// <summary>
    /// Keeps the low 16 bits, so the value wraps every 65,536 ticks. Tick 70,000 gives 4,464.
    /// </summary>
    public static uint StartLow(long tick) => (ushort)tick;  // low 16 bits of sim clock
}

/// <summary>U8 Facing, players only: 0..7 facing octant, then bits 3..4 the attunement,
/// bits 5..6 rhythm 0..3, bit 7 True-Window.</summary>
public static class PlayerFacing
{
    public const byte OctantMask = 0b111;
    public const int AttuneShift = 3;       // bits 3..4
    public const byte AttuneMask = 0b11 << AttuneShift;
    public const int RhythmShift = 5;       // bits 5..6
    public const byte RhythmMask = 0b11 << RhythmShift;
    public const byte TrueWindow = 1 << 7;
    public static byte Pack(byte octant, Calrivan.World.Ports.DamageType attunement, int rhythm = 0, bool trueWindow = false)
        => (byte)((octant & OctantMask) | (Calrivan.World.Ports.StaffAttunement.Attunes(attunement) ? (int)attunement << AttuneShift : 0) | (rhythm << RhythmShift & RhythmMask) | (trueWindow ? TrueWindow : 0));
    /// <summary>
    /// Always 0..3.
    /// </summary>
    public static int Rhythm(byte facing) => (facing & RhythmMask) >> RhythmShift;
    public static bool InTrueWindow(byte facing) => (facing & TrueWindow) != 0;
    /// <summary>The octant and the attunement <see cref="Pack"/> put in.</summary>
    public static void Unpack(byte facing, out byte octant, out Calrivan.World.Ports.DamageType attunement)
    {
        octant = (byte)(facing & OctantMask);
        attunement = (Calrivan.World.Ports.DamageType)((facing & AttuneMask) >> AttuneShift);
    }
}
