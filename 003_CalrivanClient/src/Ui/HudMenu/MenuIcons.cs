namespace Calrivan.Client.Ui.HudMenu;

/// <summary>
/// The icon path data the HUD menu buttons draw.
/// </summary>
public static class MenuIcons
{
    /// <summary>A satchel: handle, rounded body.</summary>
    public const string Bag = "M8 9V7c0-2.2 1.8-4 4-4s4 1.8 4 4v2M5 9h14l-1 11H6z";

    /// <summary>A head over shoulders.</summary>
    public const string Character = "O12 7.5 3.5 M5 20c1-4 4-6 7-6s6 2 7 6";

    /// <summary>A sapling and three leaves.</summary>
    public const string Talents = "M12 21v-8M12 13L7.5 8.5M12 13l4.5-4.5M12 13V6 O6.5 7.5 2 O17.5 7.5 2 O12 4 2";

    /// <summary>A bookmarked book.</summary>
    public const string Quests = "M8 4h10v13c0 1.7 1.3 3 3 3H9c-1.7 0-3-1.3-3-3V6C6 4.9 5.1 4 4 4h4M10 9h5M10 13h5";

    /// <summary>A blade.</summary>
    public const string Skills = "M13 4l7 7-3 3-7-7zM11.5 8.5L4 16l4 4 7.5-7.5";

    /// <summary>A cut gem.</summary>
    public const string Runes = "M12 3l8 5v8l-8 5-8-5V8zM12 8v8M9 10l3 2 3-2";

    /// <summary>Two figures.</summary>
    public const string Social = "O9 8 3 M3 19c.8-3.2 3.2-5 6-5s5.2 1.8 6 5 O17 9 2.5 M16.5 14c2.3 0 4 1.5 4.5 4";

    /// <summary>The three-line menu glyph.</summary>
    public const string Menu = "M5 7h14M5 12h14M5 17h14";
}
