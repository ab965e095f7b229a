using System;
using Godot;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Ui.Dialogue;

/// <summary>
/// The portrait frame a face lands in -- a rounded plate with a dark outer
/// band and a gold inner line, around a face drawn from the colour slots
/// of the look it is given. A look the table lacks keeps the current
/// colours.
/// </summary>
public partial class NpcPortrait : Control
{
    /// <summary>
    /// Side length -- the portrait is square.
    /// </summary>
    public const float Side = 72f;
    private const int OakWidth = 3;
    private const int Corner = 8;
    /// <summary>
    /// Defaults kept until a preset gives a valid colour for a slot.
    /// </summary>
    private Color _skin = new("#c9946c");
    private Color _hair = new("#6b4a2e");
    private Color _top = new("#6b5a48");

    /// <summary>
    /// The look this frame shows -- "" until a frame is told.
    /// </summary>
    public string Look { get; private set; } = "";

    public NpcPortrait()
    {
        Name = "Portrait";
        CustomMinimumSize = new Vector2(Side, Side);
        // Mouse input passes through the portrait to whatever is below it.
        MouseFilter = MouseFilterEnum.Ignore;
        // Clipping crops the body circle, which is centred below the bottom edge.
        ClipContents = true;
    }

    /// <summary>
    /// Commits the look, then takes the skin, hair and top colours from
    /// its preset when the look table has one, and redraws.
    /// </summary>
    public void SetLook(string look)
    {
        Look = look;
        // An empty or unknown look keeps the previous colours, including those of an earlier look.
        if (look.Length > 0 && s_looks.Value is { } looks &&
            looks.TryGet(look, out var preset))
        {
            _skin = Slot(preset, "slot_skin", _skin);
            _hair = Slot(preset, "slot_hair", _hair);
            _top = Slot(preset, "slot_top", _top);
        }
        QueueRedraw();
    }

    /// <summary>
    /// A missing slot or a string that is not a valid colour keeps the fallback.
    /// </summary>
    private static Color Slot(LookPreset p, string slot, Color fallback) =>
        p.Slots.TryGetValue(slot, out var html) && Color.HtmlIsValid(html)
            ? new Color(html)
            : fallback;

    public override void _Draw()
    {
        var size = Size;
        var face = new Rect2(Vector2.Zero, size);
        DrawStyleBox(Plate(new Color("#e9d6b4")), face);
        // At 72 px: head centre (36, 30.24), radius 13.68; body centre y 77.76, radius 28.8, so it
        // shows from y 48.96 down.
        var cap = new Vector2(size.X / 2, size.Y * 0.42f);
        var faceR = size.X * 0.19f;
        DrawCircle(new Vector2(size.X / 2, size.Y * 1.08f), size.X * 0.4f, _top);
        DrawCircle(cap, faceR, _skin);
        // With y pointing down, angles from 1.05π to 1.95π span the top of the head; the stroke is
        // about 7.5 px wide.
        DrawArc(cap, faceR, MathF.PI * 1.05f, MathF.PI * 1.95f, 16, _hair, faceR * 0.55f);
        // Borders are drawn last so they cover the figure; the gold line is inset by the dark
        // band's width.
        DrawStyleBox(Plate(default, OakWidth, new Color("#4a2f1c")), face);
        DrawStyleBox(Plate(default, 1, new Color("#c9a24a")), face.Grow(-OakWidth));
    }

    /// <summary>
    /// A transparent fill turns off the centre, so only the border is drawn.
    /// </summary>
    private static StyleBoxFlat Plate(Color fill, int border = 0, Color edge = default) => new()
    {
        BgColor = fill,
        DrawCenter = fill.A > 0,
        BorderColor = edge,
        BorderWidthLeft = border,
        BorderWidthRight = border,
        BorderWidthTop = border,
        BorderWidthBottom = border,
        CornerRadiusTopLeft = Corner,
        CornerRadiusTopRight = Corner,
        CornerRadiusBottomLeft = Corner,
        CornerRadiusBottomRight = Corner,
    };

    /// <summary>
    /// Read once for every portrait. On failure it warns, stays null without retrying, and
    /// portraits keep their default colours.
    /// </summary>
    private static readonly Lazy<LookPresets?> s_looks = new(() =>
    {
        try { return LookPresets.Read("res://models/npc_looks.json"); }
        catch (Exception e) when (
            e is System.IO.IOException or System.Text.Json.JsonException
                or InvalidOperationException or ArgumentException)
        {
            GD.PushWarning($"portrait: {e.Message}");
            return null;
        }
    });
}
