using Godot;

namespace Calrivan.Client.UiShell.Theme;

/// <summary>
/// The chosen-row plate: a row takes the shared secondary-button variation,
/// and its pressed states take the ListChoice pressed plate unless a skin is
/// worn. Only the pressed states are overridden, so a disabled row keeps its
/// own disabled plate.
/// </summary>
public static class ChosenPlate
{
    public const string Variation = "SecondaryButton";

    public static void Apply(Button button)
    {
        button.ThemeTypeVariation = Variation;
        // Adding or removing overrides can raise ThemeChanged again; the flag makes that nested
        // call return at once.
        var refreshing = false;
        button.ThemeChanged += () =>
        {
            // Outside the tree nothing is changed; the plate is set on the next ThemeChanged
            // inside the tree.
            if (refreshing || !button.IsInsideTree())
                return;
            refreshing = true;
            if (UiSkin.Worn(button))
            {
                button.RemoveThemeStyleboxOverride("pressed");
                button.RemoveThemeStyleboxOverride("hover_pressed");
            }
            else
            {
                // One plate serves both pressed and hover-pressed, so hovering a chosen row keeps
                // its look.
                var chosen = button.GetThemeStylebox("pressed", "ListChoice");
                button.AddThemeStyleboxOverride("pressed", chosen);
                button.AddThemeStyleboxOverride("hover_pressed", chosen);
            }
            refreshing = false;
        };
    }
}
