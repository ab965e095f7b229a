namespace Calrivan.ClientCore;

/// <summary>
/// One line of the combat log, as the sim wrote it (<c>combat_log.cpp</c> §1). The line is the
/// sim's vocabulary — the client owns only the text, and turns this back into that text when the
/// log is open.
/// </summary>
public readonly record struct GameLogEntry(
    GameLogKind Kind,
    int Amount = 0,
    uint Subject = 0,
    byte Detail = 0,
    bool Flag = false)
{
    /// <summary>
    /// Set by initializer, not the constructor. Entries made without one hold the default
    /// ItemSlotEntry.
    /// </summary>
    public Calrivan.Protocol.ItemSlotEntry Item { get; init; }

    /// <summary>Combat lines and the rest are recorded apart: the window's labels change, the
    /// lines do not (<c>combat_log.cpp</c> leaves this to the frame).</summary>
    public bool IsCombat => (byte)Kind >= (byte)GameLogKind.Hit;
}

/// <summary>
/// What a log line tells. Everything from <see cref="Hit"/> on is a combat line; 0 is no line.
/// </summary>
public enum GameLogKind : byte
{
    Loot = 1, Coins, Xp, Level, SkillXp, SkillLevel, QuestTaken, QuestStep, QuestDone, TradeDone, TradeItem,
    Hit, Killed, Struck, Guarded, PetGone, Down, Revived, Wipe,
}
