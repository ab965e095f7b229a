/*
 * Declares the enums for minimap shape, size and corner, hitstop profile and aim look, together
 * with the English label constants of the game settings. Several label constants have names and
 * texts that parallel enum members, such as HitstopStandard, HitstopWeighty and HitstopSlowMotion
 * beside the HitstopProfile members, and Round, Square, Small, Medium, Large, TopRight,
 * BottomRight, Soft and Crisp beside the others.
 */
namespace Calrivan.Client.Game;

public enum MinimapShape
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so reordering any of these enums
    /// changes the numbers that stored or compared values rely on.
    /// </summary>
    Round,
    Square,
}

public enum MinimapSize
{
    Small,
    Medium,
    Large,
}

public enum MinimapCorner
{
    TopRight,
    BottomRight,
}

public enum HitstopProfile
{
    Standard,
    Weighty,
    /// <summary>Weighty plus slow motion.</summary>
    SlowMotion,
}

public enum AimLookStyle
{
    Soft,
    Crisp,
}

/// <summary>The texts of the game settings.</summary>
public static class GameSettingStrings
{
    /// <summary>
    /// The constants from here through CameraLead label the combat feel settings; Off, Light and
    /// Full are generic choice texts not tied to any enum in this file.
    /// </summary>
    public const string CombatFeel = "Combat feel";
    public const string Hitstop = "Hitstop on hits";
    public const string HitstopProfile = "Hitstop weight";
    public const string HitstopStandard = "Standard";
    public const string HitstopWeighty = "Weighty";
    public const string HitstopSlowMotion = "Weighty, slow motion";
    public const string PerfectGuardText = "\"Perfect guard\" text";
    public const string WeaponTrails = "Weapon trails";
    public const string DamageNumbers = "Damage numbers";
    public const string CameraKick = "Camera kick on heavy hits";
    public const string StrikeOverlay = "Strike timing overlay";
    public const string AllGroundTelegraphs = "Show every attack on the ground";
    public const string HoldToHeavy = "Hold attack for a heavy thrust (sword)";
    public const string Rumble = "Controller rumble";
    public const string RumbleStrength = "Rumble strength";
    public const string ThreatEdges = "Arrows at the screen edge for monsters coming at you";
    public const string CameraLead = "Camera leans toward your aim";
    public const string Off = "Off";
    public const string Light = "Light";
    public const string Full = "Full";
    /// <summary>
    /// From here on come the Interface tab's labels, grouped as minimap, aim and new-player
    /// settings.
    /// </summary>
    public const string InterfaceTab = "Interface";
    public const string Minimap = "Minimap";
    public const string MinimapShow = "Show minimap";
    /// <summary>
    /// Separates the N key, which hides the minimap only until pressed again, from this setting,
    /// which turns it off for good.
    /// </summary>
    public const string MinimapShowHint = "N hides it until you press N again; this turns it off for good.";
    public const string Shape = "Shape";
    public const string Round = "Round";
    public const string Square = "Square";
    public const string Corner = "Corner";
    public const string TopRight = "Top-right";
    public const string BottomRight = "Bottom-right";
    public const string Size = "Size";
    public const string Small = "Small";
    public const string Medium = "Medium";
    public const string Large = "Large";
    public const string Zoom = "Zoom (cells across)";
    public const string Monsters = "Show monsters you can see";
    public const string Aim = "Aim";
    public const string AimIndicator = "Show my aim on the ground";
    public const string AimPreview = "Show the next swing or bolt while ready";
    public const string AimOpacity = "Aim indicator strength";
    public const string AimLook = "Aim look";
    public const string Soft = "Soft";
    public const string Crisp = "Crisp";
    public const string GameCursor = "Game cursor (hide the system cursor in play)";
    public const string AimAssist = "Aim assist (gamepad)";
    public const string NewPlayers = "New players";
    public const string Tips = "Show tips for new players";
    public const string ShowControls = "Show the controls card";
    public const string ResetTips = "Reset tips";
}
