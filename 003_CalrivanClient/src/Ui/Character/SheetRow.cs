using Godot;

namespace Calrivan.Client.Ui.Character;

/// <summary>
/// One stat row: a plain-English label, its effective value, and one cue
/// tinted by its effect token. The row takes focus and draws a ring while
/// it is focused.
/// </summary>
public partial class SheetRow : HBoxContainer
{
    private readonly Label _value;
    private readonly Label _cue;

    public SheetRow(string key, string label)
    {
        _value = new Label
        {
            Name                = "Value",
            HorizontalAlignment = HorizontalAlignment.Right,
            CustomMinimumSize   = new Vector2(64, 0),
        };
        _cue = new Label
        {
            Name                = "Cue",
            HorizontalAlignment = HorizontalAlignment.Right,
            CustomMinimumSize   = new Vector2(84, 0),
        };
        Key  = key;
        // Strips the first five characters whatever they are, so a "stat.might" key gives
        // "Row_might". A key shorter than "stat." throws.
        Name = "Row_" + key["stat.".Length..];
        FocusMode          = Control.FocusModeEnum.All;
        // The row itself catches clicks so it can take focus. The child labels below are set to
        // Ignore so they don't swallow those clicks.
        MouseFilter        = Control.MouseFilterEnum.Stop;
        AddThemeConstantOverride("separation", 6);

        AddChild(new Label
        {
            Text                = label,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter         = Control.MouseFilterEnum.Ignore,
        });
        _value.MouseFilter = Control.MouseFilterEnum.Ignore;
        _cue.MouseFilter   = Control.MouseFilterEnum.Ignore;
        AddChild(_value);
        AddChild(_cue);

        // _Draw paints the ring only while focused, so a redraw is needed both on gaining focus
        // (to draw it) and on losing it (to erase it).
        FocusEntered += QueueRedraw;
        FocusExited  += QueueRedraw;
    }

    public string Key { get; }

    public string Cue => _cue.Text;

    public void SetValue(string value) => _value.Text = value;

    /// <summary>Sets the cue, tinted with its effect token's colour when the
    /// theme declares one.</summary>
    public void SetCue(string cue, string token)
    {
        _cue.Text = cue;
        // Theme colour names use underscores, so "a-b" is looked up as "a_b". If the theme has no
        // such colour, any tint set by an earlier call stays on the cue.
        var group = token.Replace('-', '_');
        if (HasThemeColor(group, "Tokens"))
            _cue.AddThemeColorOverride("font_color", GetThemeColor(group, "Tokens"));
    }

    public override void _Draw()
    {
        if (!HasFocus()) return;
        Color ring = HasThemeColor("focus_ring", "Tokens")
            ? GetThemeColor("focus_ring", "Tokens") : Colors.Gold;
        var box = new StyleBoxFlat { DrawCenter = false, BorderColor = ring };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(4);
        // Grow(1) puts the ring one pixel outside the row's rect on every side.
        DrawStyleBox(box, new Rect2(Vector2.Zero, Size).Grow(1));
    }
}
