namespace Calrivan.Client.Ui.Items;

using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Calrivan.Client.Localization;
using Calrivan.Client.UiShell.Theme;

/// <summary>The one tooltip panel for any item (ui.md:1314-1343): a
/// themed popup beside the hovered slot showing an optional icon over
/// the rows — name, band tag, modifier, rune and compared delta rows.
/// Readable content of the world — mouse-transparent (ui.md:1249, :1334),
/// so it never blocks the board behind it. The rows headless pages read
/// are the data contract.</summary>
public partial class ItemTooltipView : PanelContainer
{
    /// <summary>
    /// This is the panel's minimum width. Use rows wrap to this width minus the panel's own
    /// margins, and other rows can still widen it.
    /// </summary>
    private const float Width = 320f;
    /// <summary>
    /// A gap of 8 pixels keeps the card clear of the hovered slot's edge on either side.
    /// </summary>
    private const float AnchorGap = 8f;
    // The worn tooltip card's rim width.
    private const int RimWidth = 2;

    private readonly VBoxContainer _rows;
    private IReadOnlyList<TooltipRow> _shown = Array.Empty<TooltipRow>();
    private Rect2 _anchor;

    public ItemTooltipView()
    {
        Name = "ItemTooltip";
        // Ignoring the mouse lets hover and clicks pass to the board beneath the card.
        MouseFilter = MouseFilterEnum.Ignore;
        // Top level keeps the card out of its parent's layout, so GlobalPosition alone decides
        // where it sits.
        TopLevel = true;
        // The card stays hidden until Show is called. Refit and the Resized handler do nothing
        // while it is hidden.
        Visible = false;
        CustomMinimumSize = new Vector2(Width, 0f);
        _rows = new VBoxContainer { Name = "Rows", MouseFilter = MouseFilterEnum.Ignore };
        _rows.AddThemeConstantOverride("separation", 2);
        AddChild(_rows);
        // Children are added after the panel has already placed itself, and a
        // few pixels taller or wider must not slide it across the cursor.
        Resized += () => { if (Visible) Place(); };
    }

    /// <summary>The rows currently shown — the headless /item page reads
    /// this back.</summary>
    public IReadOnlyList<TooltipRow> Rows => _shown;

    /// <summary>The item icon shown above the rows, if any. Readable-only
    /// and mouse-transparent.</summary>
    public Texture2D? Icon { get; private set; }

    /// <summary>Point the panel at <paramref name="rows"/>, held to the right
    /// of <paramref name="anchor"/> — the slot it hovers — or to its left
    /// when there is no room, kept inside the screen vertically.</summary>
    public void Show(IReadOnlyList<TooltipRow> rows, Rect2 anchor, Texture2D? icon = null)
    {
        Icon = icon;
        _shown = rows;
        // Clears the previous item's icon and rows before the new ones are added.
        foreach (var child in _rows.GetChildren())
        {
            // A removed child must not linger for a frame under a fresh one.
            _rows.RemoveChild(child);
            // RemoveChild detaches the child at once, and QueueFree releases it at the end of the
            // frame.
            child.QueueFree();
        }

        if (icon is not null)
        {
            _rows.AddChild(Quiet(new TextureRect
            {
                Name = "Icon",
                Texture = icon,
                CustomMinimumSize = new Vector2(128f, 128f),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            }));
        }

        foreach (var row in rows)
        {
            _rows.AddChild(RowControl(row));
        }

        // Visible is set before Refit, because Refit returns early on a hidden panel.
        Visible = true;
        _anchor = anchor;
        Refit();
        // A line that wraps only once the panel has its real width.
        CallDeferred(MethodName.Refit);
    }

    private void Refit()
    {
        if (!Visible)
        {
            return;
        }

        // Shrinks the panel to its new content's minimum, so a previous, larger item's size is not
        // kept.
        ResetSize();
        Place();
    }

    private void Place()
    {
        var screen = GetViewportRect().Size;
        var size = Size;
        // The card goes to the right of the slot, top-aligned with it.
        var pos = new Vector2(_anchor.End.X + AnchorGap, _anchor.Position.Y);
        if (pos.X + size.X > screen.X)
        {
            // Flips to the left of the slot, clamped at 0 on a narrow screen. With a 1920-wide
            // screen, a slot ending at 1700 and a 320-wide card, 1708 + 320 = 2028 overflows, so X
            // becomes the slot's left edge minus 328.
            pos.X = Math.Max(0f, _anchor.Position.X - size.X - AnchorGap);
        }

        // The inner Max keeps the clamp range valid when the card is taller than the screen, which
        // pins it to the top.
        pos.Y = Math.Clamp(pos.Y, 0f, Math.Max(0f, screen.Y - size.Y));
        GlobalPosition = pos;
    }

    /// <summary>The worn-tooltip card (design-language-addendum.md:585-
    /// 601) under its rows: the page fill, then a wood-line rim with
    /// slightly rounded corners.</summary>
    public override void _Draw()
    {
        // The worn card is drawn only under the worn skin. Otherwise the panel's theme style
        // stands.
        if (!UiSkin.Worn(this))
        {
            return;
        }

        var rect = new Rect2(Vector2.Zero, Size);
        DrawStyleBox(UiSkin.Page, rect);
        // DrawCenter off makes the rim an outline, so the page fill drawn first shows through.
        var rim = new StyleBoxFlat { DrawCenter = false, BorderColor = Token("wood-line") };
        rim.SetBorderWidthAll(RimWidth);
        rim.SetCornerRadiusAll(4);
        DrawStyleBox(rim, rect);
    }

    /// <summary>Take the panel down.</summary>
    public void HideTip()
    {
        // Clearing the rows makes Rows and StateText report nothing once the card is down.
        _shown = Array.Empty<TooltipRow>();
        Icon = null;
        Visible = false;
    }

    /// <summary>A one-line debug read of what the panel holds, e.g.
    /// <c>visible=True icon=False</c>.</summary>
    public string StateText()
    {
        var text = new StringBuilder();
        // Booleans print as True or False.
        text.Append("visible=").Append(Visible).Append(" icon=").Append(Icon is not null);
        foreach (var row in _shown)
        {
            text.Append(" [").Append(row.Kind).Append('|').Append(row.Label)
                .Append('|').Append(row.Value).Append('|').Append(row.Delta)
                .Append('|').Append(row.Cue).Append(']');
        }

        return text.ToString();
    }

    // A tooltip is readable content of the world, not a control: the board
    // behind it stays hoverable through it (ui.md:1249, :1334).
    private static T Quiet<T>(T control) where T : Control
    {
        control.MouseFilter = MouseFilterEnum.Ignore;
        return control;
    }

    private Control RowControl(TooltipRow row)
    {
        // Wrapping is off by default so a long label widens the panel rather than breaking. Only
        // Use rows wrap.
        var text = Quiet(new Label { Text = row.Label, AutowrapMode = TextServer.AutowrapMode.Off });
        text.AddThemeColorOverride("font_color", Token(row.ColourToken));
        switch (row.Kind)
        {
            case TooltipRowKind.Title:
                text.ThemeTypeVariation = "Heading";
                return text;
            case TooltipRowKind.Use:
                // The use text wraps to the panel's inner width.
                text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                // Subtracts the panel stylebox's horizontal margins, so the wrapped text fits
                // inside the 320 width.
                text.CustomMinimumSize = new Vector2(Width - GetThemeStylebox("panel").GetMinimumSize().X, 0f);
                return text;
            case TooltipRowKind.Stat:
            case TooltipRowKind.Price:
                var line = Quiet(new HBoxContainer());
                if (row.Kind == TooltipRowKind.Price)
                {
                    line.Name = "Price";
                }

                // The label expands so the value and the cue are pushed to the right edge.
                text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                line.AddChild(text);
                line.AddChild(Quiet(new Label { Name = "Value", Text = row.Value }));
                if (row.Cue.Length > 0)
                {
                    // The non-colour carrier must actually render
                    // (ui.md:1340, :2113): a fixed-width column so the
                    // cues line up down the block.
                    var cue = Quiet(new Label
                    {
                        Name = "Cue",
                        Text = row.Cue,
                        CustomMinimumSize = new Vector2(64f, 0f),
                        HorizontalAlignment = HorizontalAlignment.Right,
                    });
                    cue.AddThemeColorOverride("font_color", Token(row.CueToken));
                    line.AddChild(cue);
                }

                return line;
            default:
                text.ThemeTypeVariation = "LabelMuted";
                return text;
        }
    }

    private Color Token(string token)
    {
        // Theme colour names use underscores, so "ink-muted" is looked up as "ink_muted". A
        // missing token draws white.
        var c = token.Replace('-', '_');
        return HasThemeColor(c, "Tokens") ? GetThemeColor(c, "Tokens") : Colors.White;
    }
}
