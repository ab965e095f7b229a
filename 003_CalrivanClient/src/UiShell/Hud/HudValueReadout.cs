namespace Calrivan.Client.UiShell.Hud;

using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Theme;

/// <summary>One resource cell: small icon, caption above the value.</summary>
///
/// <remarks>
/// The value rides in a fixed minimum width: without it every cell's width
/// would follow its digits and the strip would ripple with them. Width stays
/// a part of the arithmetic, held in its own register where tests reach it.
/// </remarks>
public partial class HudValueReadout : HBoxContainer, IHudValueTone
{
    private readonly Func<long> _value;
    private readonly Func<long, string> _format;
    private readonly long _reserveValue;

    private float _reserved;

    private bool _reserving;

    /// <summary>A readout with its value centred.</summary>
    public HudValueReadout(string caption, HudGlyphKind icon, Func<long> value, Func<long, string> format, long reserveValue)
        : this(caption, icon, value, format, reserveValue, HorizontalAlignment.Center)
    {
    }

    /// <summary>A readout with its value aligned as given.</summary>
    public HudValueReadout(
        string caption,
        HudGlyphKind icon,
        Func<long> value,
        Func<long, string> format,
        long reserveValue,
        HorizontalAlignment alignment)
    {
        // Null delegates fail here at construction instead of on the first frame in _Process.
        this._value = value ?? throw new ArgumentNullException(nameof(value));
        this._format = format ?? throw new ArgumentNullException(nameof(format));
        this._reserveValue = reserveValue;
        // Mouse events pass through the cell and all its labels to whatever lies beneath.
        MouseFilter = MouseFilterEnum.Ignore;

        Icon = new HudGlyph(HudGlyphBox.Icon, true)
        {
            Name = "Icon",
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        Icon.Render(icon, "ink");

        var text = new VBoxContainer
        {
            Name = "Text",
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        Text = text;

        var caption_ = new Label
        {
            Name = "Caption",
            Text = caption,
            ThemeTypeVariation = "LabelMuted",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        Caption = caption_;

        var value_ = new Label
        {
            Name = "Value",
            ThemeTypeVariation = "HudValue",
            HorizontalAlignment = alignment,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        Value = value_;

        text.AddChild(Caption);
        text.AddChild(Value);
        AddChild(Icon);
        AddChild(Text);
    }

    /// <summary>The glyph in the cell's left box.</summary>
    public HudGlyph Icon
    {
        get;
    }

    /// <summary>The box that stacks the caption over the value.</summary>
    public VBoxContainer Text
    {
        get;
    }

    /// <summary>The small caps word above the figure.</summary>
    public Label Caption
    {
        get;
    }

    /// <summary>The figure itself.</summary>
    public Label Value
    {
        get;
    }

    /// <summary>
    /// Zero until the node enters the tree and Reserve has measured.
    /// </summary>
    public float ReservedWidth
    {
        get { return _reserved; }
    }

    /// <summary>Prints the figure in the colour its tone is owed.</summary>
    public void SetValueColour(Color colour)
    {
        // An override, so the default stays the default.
        Value.AddThemeColorOverride("font_color", colour);
    }

    public override void _Ready()
    {
        Reserve();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationThemeChanged)
            Reserve();
    }

    public override void _Process(double delta)
    {
        // The delegate gives no notice of change, so it is read every frame.
        Refresh();
    }

    /// <summary>Reads the value and prints it; public so it can be driven directly.</summary>
    public void Refresh()
    {
        // The figure's own words; only an actual change reaches layout.
        var text = _format(_value());
        if (Value.Text != text)
            Value.Text = text;

        // Every digit may turn up, so every digit fits.
        _reserved = HudRules.ReservedWidth(_reserved, TextWidth(text));
        // Only a real growth sets the size, so a steady width does not touch layout each frame.
        if (Value.CustomMinimumSize.X != _reserved)
            Value.CustomMinimumSize = new Vector2(_reserved, 0f);
    }

    private void Reserve()
    {
        // Outside the tree there is no theme to measure with.
        if (!IsInsideTree())
            return;

        // Guards against re-entry while the tokens are being applied.
        if (_reserving)
            return;

        // The overrides below can raise a theme-changed notification on this node, which would
        // call Reserve again.
        _reserving = true;
        try
        {
            ReserveFromTokens();
        }
        finally
        {
            _reserving = false;
        }
    }

    private void ReserveFromTokens()
    {
        var tokens = new UiTokens(this);
        AddThemeConstantOverride("separation", tokens.Space(2));
        // A negative gap pulls the caption and the value closer together.
        Text.AddThemeConstantOverride("separation", -tokens.Space(1));

        // The figure at its widest, as formatted.
        _reserved = TextWidth(_format(_reserveValue));
        Refresh();
    }

    private float TextWidth(string text)
    {
        // The font that prints it: the theme's own.
        var font = Value.GetThemeFont("font");
        return font
            .GetStringSize(text, HorizontalAlignment.Left, -1f, Value.GetThemeFontSize("font_size"))
            .X;
    }
}
