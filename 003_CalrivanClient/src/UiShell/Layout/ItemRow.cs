/*
 * Builds a button-shaped list row. A full-rect horizontal line inside it holds an icon, a clipped
 * name, a box for trailing controls and a muted note. The constructor uses default spacing. Each
 * theme change re-reads spacing tokens and, on a worn skin, places an ink theme on the line. Fill
 * sets the content and dims rows that are off.
 */
using Godot;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Layout;

/// One list entry, whatever is listed: icon · name · trailing controls · muted note.
/// Re-measures its spacing when the theme changes.
public partial class ItemRow : Button
{
    private readonly HBoxContainer _line;
    /// <summary>
    /// Guards against re-entering the theme handler while it is applying tokens.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Last ink applied, with null meaning no override, so the line's Theme is only replaced when
    /// the colour actually changes.
    /// </summary>
    private Color? _ink;

    public ItemRow(float width, float height, float iconSize)
    {
        CustomMinimumSize = new Vector2(width, height);
        ThemeTypeVariation = "SecondaryButton";

        _line = new HBoxContainer { Name = "Line", MouseFilter = MouseFilterEnum.Ignore };
        _line.SetAnchorsPreset(LayoutPreset.FullRect);
        ApplySpacing(Spacing.Default);

        Icon = new TextureRect
        {
            Name = "Icon",
            CustomMinimumSize = new Vector2(iconSize, iconSize),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        NameLabel = new Label
        {
            Name = "Name",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        Note = new Label
        {
            Name = "Note",
            ThemeTypeVariation = "LabelMuted",
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };

        // Trailing is already built by its property initializer, which runs before this body, so
        // the order from left is icon, name, trailing, note.
        _line.AddChild(Icon); _line.AddChild(NameLabel); _line.AddChild(Trailing); _line.AddChild(Note);
        AddChild(_line);
    }

    public TextureRect Icon { get; }
    public Label NameLabel { get; }
    public Label Note { get; }
    public HBoxContainer Trailing { get; } = new HBoxContainer { Name = "Trailing", MouseFilter = MouseFilterEnum.Ignore };

    public override void _Notification(int what)
    {
        // Skips other notifications, nested calls and themes without the "space_1" constant of
        // type "Tokens".
        if (what != (int)NotificationThemeChanged || _applying || !HasThemeConstant("space_1", "Tokens")) return;
        _applying = true;
        var t = new UiTokens(this);
        ApplySpacing(t.Space);

        // On a worn skin the row's ink comes from the on-wood colour; otherwise the line
        // carries no theme override at all (a null Theme property inherits).
        var ink = UiSkin.Worn(this) ? t.Colour("on-wood") : (Color?)null;
        if (ink != _ink) { _ink = ink; _line.Theme = ink is { } c ? UiSkin.InkOn(c) : null; }
        _applying = false;
    }

    /// <summary>
    /// space maps a step number to pixels; the right offset is negated because, with full-rect
    /// anchors, a negative right offset pulls the edge inward.
    /// </summary>
    private void ApplySpacing(System.Func<int, int> space)
    {
        _line.OffsetLeft = space(2);
        _line.OffsetRight = -space(3);
        _line.AddThemeConstantOverride("separation", space(3));
        Trailing.AddThemeConstantOverride("separation", space(1));
    }

    /// <summary>
    /// Appends after Note, so the control sits at the far end rather than inside Trailing.
    /// </summary>
    public void AddEnd(Control control) => _line.AddChild(control);

    public void Fill(Texture2D icon, string name, string note, bool off)
    {
        Icon.Texture = icon;
        NameLabel.Text = name;
        Note.Text = note;
        // Modulate also reaches the children, so an off row's icon and text all drop to 55% alpha.
        Modulate = off ? new Color(1, 1, 1, 0.55f) : Colors.White;
    }
}
