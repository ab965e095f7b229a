namespace Calrivan.Client.Instance;

using Godot;

/// <summary>
/// Prompt priority tiers, most important first:
/// <list type="number">
///   <item>Revive.</item>
///   <item>Objective Lantern.</item>
///   <item>Your own Lantern channel.</item>
///   <item>Portal.</item>
///   <item>Door.</item>
///   <item>Chest.</item>
///   <item>Gathering pile.</item>
///   <item>Non-chest dungeon object.</item>
///   <item>Quest point.</item>
///   <item>Board.</item>
///   <item>Records board.</item>
///   <item>Talk.</item>
///   <item>Cow.</item>
///   <item>Lantern state.</item>
///   <item>Player.</item>
/// </list>
/// </summary>
public static class PromptPriority
{
    /// <summary>
    /// A lower value is more important, so Revive (10) beats Player (95). The list in the summary
    /// must keep this numeric order.
    /// </summary>
    public const int Revive = 10;
    public const int ObjectiveLantern = 15;
    /// <summary>
    /// Only one apart, so no tier fits between ObjectiveLantern and this one.
    /// </summary>
    public const int OwnLanternChannel = 16;
    public const int Portal = 20;
    public const int Door = 25;
    public const int Chest = 30;
    public const int Pile = 40;
    public const int DungeonObject = 50;
    public const int QuestPoint = 60;
    public const int Board = 70;
    public const int RecordsBoard = 75;
    public const int Talk = 80;
    public const int Cow = 90;
    public const int LanternState = 92;
    public const int Player = 95;
}
