using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The boss's name, shown on its own canvas layer once a fight is on: it fades in, holds,
/// and fades out.
/// </summary>
/// <remarks>
/// Sits 14% down from the top of the screen, on a dark band across the full width.
/// </remarks>
public partial class BossNameCard : CanvasLayer
{
    /// <summary>
    /// Total card length. Below 0.8 the 0.3s fade-in and 0.5s fade-out overlap, and the name never
    /// reaches full opacity.
    /// </summary>
    public const float Seconds = 2.5f;

    /// <summary>14%, in from the top.</summary>
    private const float Centre = 0.14f;

    /// <summary>The plate around the name, centred on it.</summary>
    private const float BandHalf = 62f;

    /// <summary>The smaller plate for the small card.</summary>
    private const float SmallBandHalf = 40f;

    /// <summary>Name font sizes for the small card and the full card.</summary>
    private const int SmallNameFont = 40;
    private const int NameFont = 64;

    private readonly Label _name;
    private readonly ColorRect _rule, _band;
    /// <summary>
    /// A negative value means no card is running; Showing and Step both key off it.
    /// </summary>
    private float _t = -1f;

    public BossNameCard()
    {
        Name = "BossNameCard";
        Layer = 5;

        // Both anchors sit at 14% and the column grows both ways, so it stays centred on that line
        // at any height.
        var column = new VBoxContainer
        {
            AnchorLeft = 0f,
            AnchorRight = 1f,
            AnchorTop = Centre,
            AnchorBottom = Centre,
            GrowVertical = Control.GrowDirection.Both,
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };

        _name = new Label { HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        _name.AddThemeFontSizeOverride("font_size", NameFont);
        _name.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.72f, 1f));
        _name.AddThemeColorOverride("font_outline_color", new Color(0.12f, 0.06f, 0.03f, 1f));
        _name.AddThemeConstantOverride("outline_size", 12);

        _rule = new ColorRect
        {
            Color = new Color(1f, 0.5f, 0.22f, 0.9f),
            CustomMinimumSize = new Vector2(420f, 3f),
            PivotOffset = new Vector2(210f, 1.5f),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };

        column.AddChild(_name);
        column.AddChild(_rule);

        _band = new ColorRect
        {
            AnchorLeft = 0f,
            AnchorRight = 1f,
            AnchorTop = Centre,
            AnchorBottom = Centre,
            OffsetTop = -BandHalf,
            OffsetBottom = BandHalf,
            GrowVertical = Control.GrowDirection.Both,
            Color = new Color(0.06f, 0.03f, 0.02f, 0.45f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };

        AddChild(_band);
        AddChild(column);
        Visible = false;
    }

    public bool Showing => _t >= 0f;

    /// <summary>Whether the current card is the small one: a smaller name, rule and band.</summary>
    public bool Small { get; private set; }

    /// <summary>Names shown this session.</summary>
    public int Count { get; private set; }

    public void Show(string name) => Show(name, false);

    public void Show(string name, bool small)
    {
        _name.AddThemeFontSizeOverride("font_size", small ? SmallNameFont : NameFont);
        _name.AddThemeConstantOverride("outline_size", small ? 8 : 12);
        _rule.CustomMinimumSize = new Vector2(small ? 260f : 420f, small ? 2f : 3f);
        // The pivot follows the new size so the rule still grows from its centre; 260×2 gives
        // (130, 1).
        _rule.PivotOffset = new Vector2(_rule.CustomMinimumSize.X / 2f, _rule.CustomMinimumSize.Y / 2f);
        _band.OffsetTop = small ? -40f : -BandHalf;
        _band.OffsetBottom = small ? SmallBandHalf : BandHalf;
        Small = small;
        _name.Text = name;
        // Calling this while a card is running restarts the fade from zero, and Count still goes
        // up.
        _t = 0f;
        Count++;
        Visible = true;
    }

    public void Step(float dt)
    {
        // The card advances only when the owner calls Step.
        if (_t < 0f)
        {
            return;
        }

        _t += dt;
        if (_t >= Seconds)
        {
            _t = -1f;
            Visible = false;
            return;
        }

        // Fades in over 0.3s, holds, then fades out over the last 0.5s; the rule grows over 0.4s.
        var a = Mathf.Min(Mathf.Min(_t / 0.3f, (Seconds - _t) / 0.5f), 1f);
        // At 0.15s alpha is 0.5, from 0.3s to 2.0s it is 1, and at 2.25s it is back to 0.5.
        _name.Modulate = new Color(1, 1, 1, a);
        _band.Modulate = new Color(1, 1, 1, a);
        _rule.Modulate = new Color(1, 1, 1, a);
        _rule.Scale = new Vector2(Mathf.Min(_t / 0.4f, 1f), 1f);
    }
}
