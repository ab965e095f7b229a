namespace Calrivan.Protocol;

/// <summary>
/// One client command stamped with the client's predicted frame time: velocity, action bits
/// and their timings, aims, target lock and the optional extension fields.
/// </summary>
public struct InputEntry
{
    public const byte FlagVelocity = 0x01;
    public const byte FlagDodge = 0x02;
    public const byte FlagGuard = 0x04;
    public const byte FlagAttack = 0x08;
    public const byte FlagSwap = 0x10;
    public const byte FlagDraw = 0x20; // the bow draw bit
    public const byte FlagRelease = 0x40; // the bow release bit

    // Bit 0x80 is the flags extension seat: set, the extension bits decide which tail fields
    // the bytes carry; clear, the old layout parses unchanged.
    public const byte FlagExtended = 0x80;

    /// <summary>The committed-action bits.</summary>
    public const byte ActionMask = FlagAttack | FlagGuard | FlagSwap | FlagDodge | FlagDraw | FlagRelease;

    // The extension table (ExtKnown): bits a receiver doesn't know drop as a unit, so new
    // fields ship under a fresh bit rather than by growing old layouts.
    public const byte ExtAction = 0x01;   // hotbar action: id/arg/view-ms/aim-x/aim-y
    public const byte ExtAim = 0x02;      // Aim: the held bow's aim point
    public const byte ExtFlash = 0x04;    // the client's animation snapshot
    public const byte ExtAttackAim = 0x08; // AttackAim: the frame's strike point
    public const byte ExtTarget = 0x10;    // TargetIndex/TargetGen: the pinned entity
    public const byte ExtGuardToggle = 0x20; // GuardHeld: the guard switch's state bit
    public const byte ExtSprintToggle = 0x80; // Sprint: the sprint switch's state bit
    /// <summary>
    /// 0x40 is unassigned, so ExtKnown is 0xBF.
    /// </summary>
    public const byte ExtKnown = ExtAction | ExtAim | ExtFlash | ExtAttackAim | ExtTarget | ExtGuardToggle | ExtSprintToggle;

    /// <summary>Frame unknown.</summary>
    public const long NoFlashMs = 0;

    public ushort Seq;

    /// <summary>Velocity components in quantized wire units (Quant.StepsPerMetre = 32 per metre).</summary>
    public short Vx;
    /// <summary>
    /// Same scale as Vx. A short caps each component at ±32767 units, just under ±1024 metres.
    /// </summary>
    public short Vy;

    /// <summary>
    /// Holds the Flag bits. FlagVelocity and FlagExtended are outside ActionMask, so they do not
    /// count as committed actions.
    /// </summary>
    public byte Actions;

    /// <summary>
    /// One signed byte each, so each dodge component is limited to -128..127.
    /// </summary>
    public sbyte DodgeDx;
    public sbyte DodgeDy;

    /// <summary>The client's predicted frame for this command, the base the whole command shares.</summary>
    public long ViewMs;

    /// <summary>Dodge start delta from the command's view base.</summary>
    public long DodgeViewMs;

    /// <summary>Guard start delta from the command's view base.</summary>
    public long GuardViewMs;

    /// <summary>Attack trigger delta from the command's view base.</summary>
    public long AttackViewMs;

    /// <summary>Attack direction in wire units, 0,0 = no direction.</summary>
    public short AttackAimX;
    /// <summary>
    /// Only the pair 0,0 means no direction. A single zero component is still a valid direction.
    /// </summary>
    public short AttackAimY;

    /// <summary>Locked target: a rider on the frame's other commands, never an action bit.</summary>
    public uint TargetIndex;
    public byte TargetGen;

    /// <summary>Draw heading.</summary>
    public byte DrawHeading;

    /// <summary>Bow aim point in wire units (extension <see cref="ExtAim"/>).</summary>
    public short AimX;
    public short AimY;

    /// <summary>Release-window positions of the bow hold, view and flash.</summary>
    public long ReleaseViewMs;
    public long ReleaseFlashMs;

    /// <summary>The hotbar action extension (<see cref="ExtAction"/>): the action id, its
    /// argument, the client's view time and the aim point.</summary>
    public byte ActionId;
    public byte ActionArg;
    public long ActionViewMs;
    public short ActionAimX;
    public short ActionAimY;

    /// <summary>The sprint switch's state bit (<see cref="ExtSprintToggle"/>).</summary>
    public bool Sprint;

    /// <summary>The guard switch's state bit (<see cref="ExtGuardToggle"/>).</summary>
    public bool GuardHeld;

    /// <summary>
    /// Tests Actions only, so it must be given Flag constants, not Ext bits.
    /// </summary>
    public readonly bool Has(byte flag) => (Actions & flag) != 0;
}
