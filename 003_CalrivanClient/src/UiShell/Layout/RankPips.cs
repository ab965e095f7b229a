/*
 * Draws a rank as a right-aligned row of small diamonds near a control's bottom edge. Set stores
 * clamped counts and queues a redraw; _Draw then lays out one diamond per available rank, filling
 * the first rank of them in brass with a darker outline and only faintly outlining the rest.
 */
using Godot;
using Calrivan.Client.UiShell.Theme;
using System;

namespace Calrivan.Client.UiShell.Layout;

// A rank drawn as a row of diamonds at the bottom-right corner: one lit per point, so a glance is the rank.
public partial class RankPips : Control
{
    const float Pip = 4.0f;
    const float Gap = 3.0f;
    const float Inset = 7.0f;

    int _rank;
    int _ranks;

    public RankPips()
    {
        Name = nameof(RankPips);
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    // Negative values draw no diamonds.
    public void Set(int rank, int ranks)
    {
        _rank = Math.Max(0, rank);
        _ranks = Math.Max(0, ranks);
        QueueRedraw();
    }

    public override void _Draw()
    {
        UiTokens tokens = new(this);
        Color brass = tokens.Colour("brass");
        Color dark = tokens.Colour("wood-line");
        float size = Pip * 2.0f + Gap;
        // Centres sit 11 apart; with ranks 3 and width 100 they land at 67, 78 and 89, so the last
        // diamond's right tip reaches 93, the inset from the edge.
        float first = Size.X - Inset - Pip - (_ranks - 1) * size;
        float centre = Size.Y - Inset - Pip;

        for (int index = 0; index < _ranks; index++)
        {
            Vector2 point = new Vector2(first + index * size, centre);
            Vector2[] points =
            [
                point + new Vector2(0.0f, -Pip),
                point + new Vector2(Pip, 0.0f),
                point + new Vector2(0.0f, Pip),
                point + new Vector2(-Pip, 0.0f),
            ];

            if (index < _rank)
                DrawColoredPolygon(points, brass);

            DrawPolyline([points[0], points[1], points[2], points[3], points[0]],
                index < _rank ? brass.Darkened(0.35f) : dark with { A = 0.6f }, 1.0f, antialiased: true);
        }
    }
}
