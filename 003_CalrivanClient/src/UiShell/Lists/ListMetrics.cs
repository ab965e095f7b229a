/*
 * Turns theme tokens into cell sizes for list layouts. ListTokenValues copies spacing and control
 * heights out of UiTokens once, and ListMetrics.For maps a cell kind and touch mode to width,
 * height, spacing, padding and fill flag.
 */
using System;
using Godot;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Lists;
public readonly record struct ListTokenValues(
    int Space1,
    int Space2,
    int Space3,
    int ControlHeight,
    int ControlHeightTouch)
{
    public static ListTokenValues From(UiTokens tokens) =>
        new(tokens.Space(1), tokens.Space(2), tokens.Space(3), tokens.ControlHeight(false), tokens.ControlHeight(true));

    public int ControlHeightFor(bool touch) => touch ? ControlHeightTouch : ControlHeight;
}

public readonly record struct ListCellMetrics(
    float CellWidth,
    float RowHeight,
    float Spacing,
    Vector2 Padding,
    bool FillWidth);

public static class ListMetrics
{
    /// <summary>
    /// Any kind other than Row or BuildCard throws, so custom cells must be sized by the caller.
    /// </summary>
    public static ListCellMetrics For(ListCellKind kind, ListTokenValues tokens, bool touch) =>
        kind switch
        {
            ListCellKind.Row => Row(tokens, touch),
            ListCellKind.BuildCard => BuildCard(tokens),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "custom cells keep consumer sizes")
        };

    private static ListCellMetrics Row(ListTokenValues tokens, bool touch)
    {
        float height = tokens.ControlHeightFor(touch);
        // Rows are square: the control height for the touch mode is both width and height.
        return new(height, height, tokens.Space1, Vector2.Zero, false);
    }

    /// <summary>
    /// Card size is fixed and ignores touch; only the spacing comes from tokens.
    /// </summary>
    private static ListCellMetrics BuildCard(ListTokenValues tokens) =>
        new(172f, 176f, tokens.Space2, Vector2.Zero, true);
}
