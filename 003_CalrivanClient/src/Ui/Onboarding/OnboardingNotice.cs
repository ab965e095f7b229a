using Godot;
using Calrivan.Client.Hud;

namespace Calrivan.Client.Ui.Onboarding;

/// <summary>
/// A small line at the top of the screen for help that arrives when something
/// happens (a first death, first loot, a story event) instead of at run start.
/// One at a time: a new line replaces the one showing. Holds and fades via
/// <see cref="Step"/>; nothing to press that could un-see it. Pure state plus
/// one Label; the watchers decide when.
/// </summary>
public partial class OnboardingNotice : PanelContainer
{
    /// <summary>
    /// Alpha ramps from 0 to 1 over FadeIn after Show and back to 0 over the last FadeOut of the
    /// hold.
    /// </summary>
    private const float FadeIn = 0.30f;
    private const float FadeOut = 0.60f;

    private readonly Label _label;
    private float _left = -1f;  // negative: idle
    private float _shown;
    private readonly float _maxWidth;

    public OnboardingNotice(string name, float anchorY, int fontSize, float maxWidth)
    {
        Name = name;
        _maxWidth = maxWidth;
        // Ignore, so the notice never takes a click or focus meant for the game under it.
        MouseFilter = MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None;
        AddThemeStyleboxOverride("panel", ControlCard.Box(18, 10, 12, 0.82f));
        AnchorLeft = AnchorRight = 0.5f;
        AnchorTop = AnchorBottom = anchorY;
        GrowHorizontal = GrowDirection.Both;
        GrowVertical = GrowDirection.Both;

        _label = new Label
        {
            Name = "Text",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(maxWidth, 0),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _label.AddThemeColorOverride("font_color", PlayerHud.Cream);
        _label.AddThemeFontSizeOverride("font_size", fontSize);
        PlayerHud.Outlined(_label, 3);
        AddChild(_label);
        Visible = false;
    }

    /// <summary>
    /// False once the hold has run out, and false before the first Show.
    /// </summary>
    public bool Showing => _left > 0f;
    public string Text => _label.Text;
    /// <summary>
    /// Rises on every Show, including one that replaces a line still showing.
    /// </summary>
    public int Count { get; private set; }

    /// <summary>Replace the current line and hold it for <paramref name="seconds"/>.</summary>
    public void Show(string text, float seconds)
    {
        _label.Text = text;
        Font font = _label.GetThemeFont("font");
        int size = _label.GetThemeFontSize("font_size");
        // Measured on one line, plus a few pixels so it does not wrap at its own width. A 200 px
        // line asks for 206. Anything past _maxWidth is held there and word-wraps.
        float w = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X + 6;
        _label.CustomMinimumSize = new Vector2(Mathf.Min(w, _maxWidth), 0);
        ResetSize();
        // Zeroed offsets let Grow Both re-centre the resized panel on its anchor.
        OffsetLeft = OffsetRight = OffsetTop = OffsetBottom = 0;
        _left = seconds;
        _shown = 0f;
        Count++;
        Visible = true;
        // Starts fully transparent; the next Step sets the real alpha.
        Modulate = new Color(1, 1, 1, 0);
    }

    /// <summary>Advance the hold; fades in over the first moments and out at the end.</summary>
    public void Step(float dt)
    {
        if (_left <= 0f)
        {
            return;
        }

        _left -= dt;
        _shown += dt;
        // On expiry the notice is hidden and _left stays at or below zero, so later Steps do
        // nothing.
        if (_left <= 0f)
        {
            Visible = false;
            return;
        }

        // Both ramps are capped at 1. With a 3 s hold, 0.15 s in gives 0.5, and 0.3 s left gives
        // 0.5. Holds shorter than 0.9 s never reach full alpha.
        float a = Mathf.Min(Mathf.Min(_shown / FadeIn, _left / FadeOut), 1f);
        Modulate = new Color(1, 1, 1, Mathf.Clamp(a, 0f, 1f));
    }
}
