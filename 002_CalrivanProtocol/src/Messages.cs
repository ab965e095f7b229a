using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// The byte values are explicit and left gaps such as 0x09 to 0x0F unassigned, so reordering
/// members changes no code.
/// </summary>
public enum CombatOutcome : byte
{
    StrikeHit = 0x01, Dodged = 0x02, PerfectGuard = 0x03, Guarded = 0x04,
    Evaded = 0x05, GuardBroken = 0x06, Warded = 0x07, Countered = 0x08,
    SwingHit = 0x10, Kill = 0x11, ArrowHit = 0x12, ArrowKill = 0x13,
    CounterHit = 0x14, Reaction = 0x15, CounterThrust = 0x16,
    CleanDodge = 0x17, CounterChop = 0x18, Practice = 0x19,
    Down = 0x20, Revived = 0x21, Wipe = 0x22, BledOut = 0x23,
    SecondWind = 0x24, Expired = 0x25,
    Hit = SwingHit, Slain = ArrowKill, EntityDown = Down,
    // The client's names; a crit rides in the hit's flags, not in its outcome.
    Crit = SwingHit, KillCrit = Kill, Struck = StrikeHit, TargetDied = Down, Death = Down,
    Timeout = BledOut, Miss = Dodged, Blocked = Guarded, Out = Evaded, Immune = Warded,
    Counter = Countered,
}

/// <summary>The craft kinds.</summary>
public enum CraftOp : byte
{
    Start = 0x00,
    Act = 0x01,
    Abandon = 0x02,
    Render = 0x03,
    Salvage = 0x04,
    SplitStack = 0x05,
    /// <summary>
    /// Last shares SplitStack's value as the upper bound. An op added after SplitStack must move
    /// Last too.
    /// </summary>
    Last = 0x05,         // the high edge
    Craft = Act, Use = Start, RenderParts = Render,
}

/// <summary>Bank operations.</summary>
public enum BankOp : byte { Open = 1, Deposit = 2, Withdraw = 3, BuySlots = 4, Close = 5, Last = 5, Expand = BuySlots }

/// <summary>
/// ChatTab starts at 0, while ChatOp and ChatKind start at 1.
/// </summary>
public enum ChatTab : byte { All = 0, Say = 1, Party = 2, Whisper = 3, Log = 4, Group = 5, Combat = Log }

public enum ChatOp : byte { Say = 1, Party = 2, Whisper = 3, Block = 4, Unblock = 5, MuteClear = 6 }

public enum ChatKind : byte
{
    Say = 1, Party = 2, Whisper = 3, WhisperSent = 4, NpcSay = 5, Server = 6,
    Shout = 7, Admin = 8, System = 9,
    /// <summary>A line the client writes into its own log; above System, so never read off the wire.</summary>
    Game = 10,
    WhisperFrom = Whisper, WhisperTo = WhisperSent, Announce = Server,
}

public enum CharacterOp : byte { List = 1, Create = 2, Delete = 3, Play = 4, Listed = List, Select = Play, Enter = Play }

public struct AppearanceEntry { public uint Id; public byte Gen; public Appearance Look; public WornGear Worn; }
