/*
 * Draws a row of dark round pips and lights the first filled ones in the given colour. The control
 * widens as the count grows, and it redraws only when Set changes the values.
 */
using Godot;

namespace Calrivan.Client.Ui.Craft;

/// <summary>
/// N pips, the first <c>_filled</c> lit.
/// </summary>
public partial class PipRow : Control
{
    private readonly Color _on;
    private int _filled;
    private int _count;

    public PipRow(string name, Color on)
    {
        Name = name;
        _on = on;
        CustomMinimumSize = new Vector2(120, 14);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Set(int filled, int count)
    {
        if (filled == _filled && count == _count)
        {
            return;
        }
        _filled = filled;
        _count = count;
        // Each pip takes 16 px, so 10 pips need 160 px, while up to 7 pips stay within the 120 px
        // minimum.
        CustomMinimumSize = new Vector2(Mathf.Max(120, count * 16), 14);
        QueueRedraw();
    }

    public override void _Draw()
    {
        for (var i = 0; i < _count; i++)
        {
            // Centres start 7 px in at 16 px steps, so each radius-6 disc leaves a 4 px gap to the
            // next one.
            var c = new Vector2(7 + i * 16, 7);
            DrawCircle(c, 6, new Color(0.20f, 0.16f, 0.12f));
            if (i < _filled)
            {
                DrawCircle(c, 4.6f, _on);
            }
        }
    }
}
