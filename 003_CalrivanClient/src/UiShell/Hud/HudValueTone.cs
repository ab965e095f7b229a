/*
 * Declares HUD glyph box kinds and a contract for setting a value's colour.
 */
namespace Calrivan.Client.UiShell.Hud;

public enum HudGlyphBox
{
    Icon,
    Trend,
}

public interface IHudValueTone
{
    void SetValueColour(Godot.Color colour);
}
