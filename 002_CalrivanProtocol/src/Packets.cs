/*
 * Packet framing and the byte codes that go with it. A packet type declares its PacketType, and
 * the interface turns it into the library's TypeId byte. Reading a datagram skips that leading
 * byte and lets the packet read the rest. The op enums give each intent's sub-operation a byte,
 * several with a Last member that marks the highest op.
 */
using System;
using System.Buffers;
using Obririx.Net;
using Obririx.Net.Action;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>A packet's one-byte front door.</summary>
public interface IPacket<TSelf> : Obririx.Net.IPacket<TSelf>
    where TSelf : struct, IPacket<TSelf>
{
    /// <summary>This packet's type byte.</summary>
    static abstract PacketType Type { get; }

    /// <summary>
    /// Casts Type to its byte so the library sees the same number the enum defines; each packet
    /// only has to declare Type.
    /// </summary>
    static byte Obririx.Net.IPacket<TSelf>.TypeId => (byte)TSelf.Type;
}

/// <summary>A whole datagram read as one packet: the type byte is skipped, the packet reads the rest.</summary>
public static class Packet
{
    /// <summary>
    /// The leading byte is read and dropped without being compared to T.Type, so the caller must
    /// already have chosen T from that byte; for a Snapshot datagram, byte 0 is 3 and T.Read starts
    /// at byte 1.
    /// </summary>
    public static T Read<T>(ReadOnlySpan<byte> data) where T : struct, IPacket<T>
    {
        var r = new WireReader(data);
        r.U8();
        return T.Read(ref r);
    }
}

/// <summary>
/// The values are not contiguous, with gaps such as 13 to 15 and 33, and are not listed in numeric
/// order either: TradeIntent 48 comes before WorkMeter 42.
/// </summary>
public enum PacketType : byte
{
    Input = 1,
    Welcome = 2,
    Snapshot = 3,
    Appearance = 4,
    Appearances = 5,
    CombatEvents = 6,
    RespawnRequest = 7,
    TestHook = 8,
    Mark = 9,
    EntityInfo = 10,
    ChatSend = 11,
    ChatMessage = 12,
    CharacterRequest = 16,
    CharacterReply = 17,
    IntentReject = 18,
    PartyIntent = 19,
    PartyState = 20,
    PartyVitals = 21,
    EntryIntent = 22,
    EntryInfo = 23,
    ReadyCheck = 24,
    InstanceTransfer = 25,
    ItemIntent = 26,
    Items = 27,
    LootIntent = 28,
    LootGranted = 29,
    Stats = 30,
    WorldObjects = 31,
    LootChest = 32,
    DialogueOpen = 34,
    DialogueClose = 35,
    QuestUpdate = 36,
    QuestSnapshot = 37,
    VendorIntent = 38,
    VendorOpen = 39,
    VendorResult = 40,
    RepairIntent = 41,
    TradeIntent = 48,
    TradeState = 49,
    TradeResult = 50,
    WorkMeter = 42,
    SwingResult = 43,
    SkillXp = 44,
    WorkStep = 45,
    CraftIntent = 46,
    FoodState = 47,
    ChatSettings = 51,
    DoorFade = 52,
    DiscoverySnapshot = 53,
    PartyPositions = 54,
    RuneIntent = 56,
    RuneCast = 57,
    ReportChunk = 60,
    ReportResult = 61,
    TalentIntent = 62,
    TalentState = 63,
    PlayerReport = 64,
    PlayerReportResult = 65,
    BankIntent = 66,
    BankContents = 67,
    FishCast = 68,
    FishResult = 69,
    FishCaught = 70,
    FishLog = 71,
    FishBoard = 72,
    PartMarks = 73,
    MakerNames = 74,
    InspectRequest = 75,
    Inspect = 76,
    DayClock = 77,
    ArrowEnd = 78,
    RunState = 79,
    RunLevel = 80,
    Objective = 81,
    RunShop = 82,
    RunCamp = 83,
    ModifierFx = 84,
    RunStairs = 85,
    RunEnd = 86,
    RunBoard = 87,
    Trinkets = 88,
    /// <summary>The first byte of a Steam login proof (<see cref="SteamLoginRequest"/>).</summary>
    SteamLogin = 89,
    /// <summary>
    /// Aliases share a byte with an existing member, so a switch on PacketType can't give both
    /// names their own case.
    /// </summary>
    ArrowExile = ArrowEnd,

    // An intent's reject carries the intent's own type byte (IntentRejectPacket.Intent).
    ItemReject = ItemIntent,
    /// <summary>
    /// For example, PartyReject is 19, the same as PartyIntent.
    /// </summary>
    PartyReject = PartyIntent,
    ChatReject = ChatSend,
    EntryReject = EntryIntent,
    LootReject = LootIntent,
    VendorReject = VendorIntent,
    BankReject = BankIntent,
    TradeReject = TradeIntent,
    RepairReject = RepairIntent,
    RuneReject = RuneIntent,
    TalentReject = TalentIntent,
    CraftReject = CraftIntent,
    /// <summary>
    /// RunShopReject reuses RunShop's byte, not an Intent type's byte.
    /// </summary>
    RunShopReject = RunShop,
}

public enum LoginKind : byte
{
    Login = 1,
    Redeem = 2,
    Steam = 3,
}

public enum PartyOp : byte
{
    Invite = 1,
    Accept = 2,
    Decline = 3,
    Leave = 4,
    Kick = 5,
    Promote = 6,
}

public enum PlayerReportReason : byte
{
    Harassment = 1,
    Cheating = 2,
    Name = 3,
    Spam = 4,
    Other = 5,
    /// <summary>
    /// Last shares Other's value.
    /// </summary>
    Last = 5,
}

public enum QuestUpdateKind : byte
{
    Quest = 1,
    Village = 2,
    Flags = 3,
    Board = 4,
}

public enum RepairOp : byte
{
    Smith = 0,
    Kit = 1,
    /// <summary>
    /// Last shares Kit's value.
    /// </summary>
    Last = 1,
    UseKit = Kit,
}

public enum ReportKind : byte
{
    Bug = 0,
    Crash = 1,
    Exception = Crash,
}

public enum ReportResult : byte
{
    Saved = 0,
    TooSoon = 1,
    Bad = 2,
    Off = 3,
    MarkOff = Off,
}

public enum TalentOp : byte
{
    Rank = 0,
    Refund = 1,
    AttributeSpend = 2,
    AttributeRefund = 3,
    Bind = 4,
    Switch = 5,
    /// <summary>
    /// Last shares Switch's value; Spend and RefundAttribute alias the attribute ops.
    /// </summary>
    Last = 5,
    Spend = AttributeSpend,
    RefundAttribute = AttributeRefund,
}

public enum VendorOp : byte
{
    Open = 0,
    Buy = 1,
    Sell = 2,
    Buyback = 3,
    Close = 4,
    /// <summary>
    /// Last shares Close's value.
    /// </summary>
    Last = 4,
    BuyBack = Buyback,
}
