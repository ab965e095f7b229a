/*
 * Draws a thin horizontal rule that fades from the centre toward both edges, with a small diamond
 * at the middle. Its colours come from the Line and Brass properties, or fall back to theme tokens
 * when those are unset.
 */
using Godot;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Layout;

/// <summary>A rule that fades out to both sides from a brass diamond at its centre.</summary>
public partial class Divider : Control
{
    private const float Height = 12f;
    private const float Diamond = 4f;
    private const int Steps = 24;

    public Divider()
    {
        Name = "Divider";
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(0, Height);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    public Color? Line { get; init; }
    public Color? Brass { get; init; }

    public override void _Draw()
    {
        var t = new UiTokens(this);
        var line = Line ?? t.Colour("wood-line");
        var brass = Brass ?? t.Colour("brass");
        float centre = Size.Y / 2f;

        float centreX = Size.X / 2f;
        for (int i = 0; i < Steps; i++)
        {
            // Each of the 24 steps draws one segment on each side. Step 12 spans from 12/24 to
            // 13/24 of the half-width at alpha 0.5, so the line is opaque at the centre and nearly
            // clear at the edges.
            float a = i / (float)Steps, b = (i + 1) / (float)Steps;          // 0..1 from centre
            var fade = line; fade.A = 1f - a;
            DrawLine(new Vector2(centreX + a * centreX, centre), new Vector2(centreX + b * centreX, centre), fade);
            DrawLine(new Vector2(centreX - a * centreX, centre), new Vector2(centreX - b * centreX, centre), fade);
        }
        var c = new Vector2(centreX, centre);
        DrawColoredPolygon(new[]
        {
            c + new Vector2(0, -Diamond), c + new Vector2(Diamond, 0),
            c + new Vector2(0, Diamond), c + new Vector2(-Diamond, 0),
        }, brass);
    }
}
