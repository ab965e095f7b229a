/*
 * HUD glyph kinds; None is zero, the default for an unset value.
 */
namespace Calrivan.Client.UiShell.Hud;

public enum HudGlyphKind
{
    None,
    ArrowUp,
    ArrowDown,
    ArrowFlat,
    Pause,
    Play,
    PlayFast,
    PlayFastest,
    Menu,
    Coin,
    Person,
    Calendar
}
