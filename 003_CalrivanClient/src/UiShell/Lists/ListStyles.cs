using Godot;
using Calrivan.Client.UiShell.Theme;
using System.Runtime.CompilerServices;

namespace Calrivan.Client.UiShell.Lists;

// The styles list buttons wear: ListRow for a pickable row, BuildCard for a structure card, ListChoice by default.
internal static class ListStyles
{
    public const string Row = "ListRow";
    public const string Card = "BuildCard";
    public const string Choice = "ListChoice";

    // The five button states whose styleboxes the kind replaces.
    static readonly string[] s_buttonStates = ["normal", "hover", "pressed", "hover_pressed", "disabled"];

    // Live colour overrides repeat the Ink value on every state so the label never snaps through the theme defaults.
    static readonly string[] s_inkColours =
    [
        "font_color",
        "font_hover_color",
        "font_pressed_color",
        "font_hover_pressed_color",
        "font_focus_color",
    ];

    // The styleboxes and the colour overrides land on the Button node itself.
    // A button outside the tree, or with no theme above it, stays untouched.
    public static void Apply(Button button, string kind = Choice)
    {
        Godot.Theme theme = InheritedTheme(button);

        if (theme == null || button.IsInsideTree() == false)
            return;

        // The table ties state to the button's lifetime, so no entry has to be removed when the
        // button goes away.
        State state = States.GetOrCreateValue(button);
        ulong themeId = theme.GetInstanceId();

        // Applying ignores a nested call made during restyling. A matching theme and kind skip the
        // work entirely.
        if (state.Applying || AlreadyStyled(state, themeId, kind))
            return;

        state.Applying = true;

        try
        {
            Restyle(button, theme, kind);
            // ThemeId and Kind are recorded only after Restyle finishes. If it throws, the next
            // call tries again.
            state.ThemeId = themeId;
            state.Kind = kind;
        }
        finally
        {
            // The flag is cleared even on a throw. Otherwise the button would refuse every later
            // restyle.
            state.Applying = false;
        }
    }

    static bool AlreadyStyled(State state, ulong themeId, string kind)
    {
        // A new theme instance or a different kind forces a restyle.
        return state.ThemeId == themeId && state.Kind == kind;
    }

    // The theme resolved over the parent chain: CanvasLayer breaks Godot's own upward walk, so GetThemeStylebox alone would miss the theme.
    static Godot.Theme InheritedTheme(Control control)
    {
        for (Node node = control; node != null; node = node.GetParent())
        {
            if (node is Control c && c.Theme != null)
                return c.Theme;
        }

        return null;
    }

    static void Restyle(Button button, Godot.Theme theme, string kind)
    {
        UiTokens tokens = new(button);

        foreach (string state in s_buttonStates)
            button.AddThemeStyleboxOverride(state, theme.GetStylebox(state, kind));

        Color ink = tokens.Colour("ink");

        foreach (string colour in s_inkColours)
            button.AddThemeColorOverride(colour, ink);
    }

    static readonly ConditionalWeakTable<Button, State> States = new();

    sealed class State
    {
        public ulong ThemeId;
        public bool Applying;
        public string Kind = string.Empty;
    }
}
