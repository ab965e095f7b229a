using System;
using Godot;

namespace Calrivan.Client.UiShell.Theme;

/// <summary>The shell's named tokens let a screen choose an intent without hard-coding a value. Every value is
/// read from the active colour theme's Tokens type, never invented at a call site.</summary>
public readonly struct UiTokens
{
    /// <summary>Theme type carrying the shell's named values; the generated day, dusk and high-contrast sets declare it.</summary>
    public const string ThemeType = "Tokens";

    /// <summary>The number of steps on the spacing scale.</summary>
    public const int SpaceSteps = 6;

    /// <summary>
    /// Motion tokens are stored in milliseconds: 250 becomes 0.25 seconds.
    /// </summary>
    private const double MillisecondsPerSecond = 1000d;

    /// <summary>The control whose theme supplies the values.</summary>
    private readonly Control _control;

    /// <summary>Binds the resolver to the control whose theme should supply values — normally the root passed to
    /// <see cref="UiTheme"/>, so every child shares one set.</summary>
    public UiTokens(Control control) => _control = control ?? throw new ArgumentNullException(nameof(control));

    // ----- colour tokens

    /// <summary>The colour behind a named token, kebab-cased as declared.</summary>
    /// <exception cref="System.Collections.Generic.KeyNotFoundException">The token is not in the theme reachable from this control.</exception>
    public Color Colour(string token)
    {
        // A token such as "paper-sunken" is looked up as "paper_sunken".
        string name = ThemeName(token);
        return _control.HasThemeColor(name, ThemeType)
            ? _control.GetThemeColor(name, ThemeType)
            : throw Missing("colour token '" + token + "'");
    }

    // ----- spacings

    /// <summary>One spacing step; out-of-range steps fail loudly rather than clamping.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="step"/> is outside `1..6` (`SpaceSteps`).</exception>
    public int Space(int step)
    {
        // Steps start at 1, so 0 is rejected along with anything above 6.
        if (step is < 1 or > SpaceSteps)
        {
            throw new ArgumentOutOfRangeException(nameof(step), step, $"space steps are 1 to {SpaceSteps}");
        }

        // Step 3 reads the constant "space_3".
        return Constant("space_" + step);
    }

    // ----- radius, size

    /// <summary>Corner radius from the generated token set.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="radius"/> is not one of the four declared sizes.</exception>
    public int Radius(TokenRadius radius) => Constant(radius switch
    {
        TokenRadius.Small => "radius_sm",
        TokenRadius.Medium => "radius_md",
        TokenRadius.Large => "radius_lg",
        TokenRadius.Pill => "radius_pill",
        _ => throw new ArgumentOutOfRangeException(nameof(radius)),
    });

    /// <summary>The touch floor is declared so shared controls can opt into it instead of hard-coding a larger height.</summary>
    public int ControlHeight(bool touch) => Constant(touch ? "control_height_touch" : "control_height");

    /// <summary>The icon size.</summary>
    public int Icon => Constant("icon");

    public int InspectorWidth => Constant("inspector_width");

    public int HudBarHeight => Constant("hud_bar_height");

    /// <summary>The window's title row height.</summary>
    public int WindowTitleHeight => Constant("window_title_height");

    /// <summary>The collapsed window's height.</summary>
    public int WindowCollapsedHeight => Constant("window_collapsed_height");

    /// <summary>The size of the window's glyphs.</summary>
    public int WindowGlyph => Constant("window_glyph");
    public int TabMinWidth => Constant("tab_min_width");

    /// <summary>The selected tab's accent bar.</summary>
    public int TabMarker => Constant("tab_marker");

    public int InspectorTop => Constant("inspector_top");

    public int InspectorPinTabHeight => Constant("inspector_pin_tab_height");

    public int InspectorMinHeight => Constant("inspector_min_height");

    /// <summary>Scrim blur radius.</summary>
    public int ScrimBlur => Constant("scrim_blur");

    /// <summary>Speech bubble width.</summary>
    public int BubbleWidth => Constant("bubble_width");

    /// <summary>The narrowest a speech bubble is measured down from.</summary>
    public int BubbleWidthMin => Constant("bubble_width_min");

    /// <summary>The body text size.</summary>
    public int TextBody => Constant("text_body");

    // ----- motion, easing, limits

    /// <summary>A motion token's duration in seconds; the theme stores milliseconds.</summary>
    public double MotionSeconds(TokenMotion motion) => Constant(ThemeName(TokenName(motion))) / MillisecondsPerSecond;

    /// <summary>An easing token's tween transition and ease, read from its <c>_transition</c> and <c>_ease</c> constants.</summary>
    /// <exception cref="InvalidOperationException">The stored values are not a tween transition and ease.</exception>
    public (Tween.TransitionType, Tween.EaseType) Ease(TokenEase ease)
    {
        string name = ThemeName(TokenName(ease));
        // Casting an int to an enum never checks it, so the range is tested below.
        var transition = (Tween.TransitionType)Constant(name + "_transition");
        var easing = (Tween.EaseType)Constant(name + "_ease");
        if (!Enum.IsDefined(transition) || !Enum.IsDefined(easing))
        {
            throw new InvalidOperationException("easing token '" + TokenName(ease) + "' is not a Tween transition and ease");
        }

        return (transition, easing);
    }

    /// <summary>A limit token's value.</summary>
    public int Limit(TokenLimit limit) => Constant(ThemeName(TokenName(limit)));

    /// <summary>The kebab-cased token name for a motion.</summary>
    public static string TokenName(TokenMotion motion) => motion switch
    {
        TokenMotion.Fast => "motion-fast",
        TokenMotion.Base => "motion-base",
        TokenMotion.Celebrate => "motion-celebrate",
        TokenMotion.Exit => "motion-exit",
        TokenMotion.Popup => "motion-popup",
        TokenMotion.CountUp => "motion-countup",
        TokenMotion.PanMin => "motion-pan-min",
        TokenMotion.PanMax => "motion-pan-max",
        _ => throw new ArgumentOutOfRangeException(nameof(motion)),
    };

    /// <summary>The kebab-cased token name for an easing.</summary>
    public static string TokenName(TokenEase ease) => ease switch
    {
        TokenEase.Enter => "ease-enter",
        TokenEase.Exit => "ease-exit",
        TokenEase.Move => "ease-move",
        _ => throw new ArgumentOutOfRangeException(nameof(ease)),
    };

    /// <summary>The kebab-cased token name for a limit.</summary>
    public static string TokenName(TokenLimit limit) => limit switch
    {
        TokenLimit.CoinPerSecond => "limit-coin-per-second",
        _ => throw new ArgumentOutOfRangeException(nameof(limit)),
    };

    private int Constant(string name)
    {
        // Checked first so that a missing token throws instead of reading back a default.
        return _control.HasThemeConstant(name, ThemeType)
            ? _control.GetThemeConstant(name, ThemeType)
            : throw Missing("constant token '" + name + "'");
    }

    private System.Collections.Generic.KeyNotFoundException Missing(string what)
    {
        string control = _control.GetClass() + " '" + _control.Name + "'";
        // "control_height" is used as a probe. If it is present, a Tokens theme is reachable and
        // only this token is missing; if not, the control is likely outside the UiTheme root.
        return _control.HasThemeConstant("control_height", ThemeType)
            ? new System.Collections.Generic.KeyNotFoundException("no " + what + " in the Tokens theme of " + control)
            : new System.Collections.Generic.KeyNotFoundException("no Tokens theme reachable from " + control + ": parent it under the UiTheme root first");
    }

    /// <summary>The theme's lower-case underscored name for a kebab-cased token.</summary>
    private static string ThemeName(string token) => token.Replace('-', '_');
}
