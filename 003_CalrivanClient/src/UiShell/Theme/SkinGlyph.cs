namespace Calrivan.Client.UiShell.Theme;

/// <summary>
/// Named game glyphs drawn by the skin. Each value maps to a draw operation
/// in the skin implementation. Not a font, not an icon set: these are
/// vector shapes drawn with DrawLine and DrawPolygon.
/// Add values here when new glyphs are needed; do not change existing ones.
/// </summary>
public enum SkinGlyph
{
    /// <summary>
    /// Values are numbered by position, so inserting or reordering shifts the number of every later
    /// glyph.
    /// </summary>
    Flame,
    Snow,
    Hearth,
    Blade,
    Bolt,
    Quest,
    TurnIn,
    Coin,
    Question,
    Cross,
    Pin,
    Scroll,
    Lock,
    Hammer,
    Leaf,
    Cog,
    Key,
    Note,
    Sun,
    Back,
    Sack,
    Star
}
