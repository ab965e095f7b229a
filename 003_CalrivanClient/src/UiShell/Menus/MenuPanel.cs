using System;
using System.Collections.Generic;
using Calrivan.Client.UiShell.Theme;
using Godot;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>The base menu: a panel, a title, a body column and a row of
/// buttons, sized to fit and tucked onto the same screen the player is
/// playing on (DEC-041 "what makes the menu system" 1). New pages add
/// controls to <see cref="Body" />; the base owns the chrome.</summary>
public partial class MenuPanel : PanelContainer
{
    private readonly List<Label> _texts = new();
    private readonly List<PanelContainer> _notices = new();
    private Control _holder;

    public MenuPanel(string name, string title)
    {
        Name = name;
        MouseFilter = MouseFilterEnum.Stop;

        Column = new VBoxContainer { Name = "Column" };
        // An empty title hides the label, and _Draw then draws neither the emblem nor the rule
        // under it.
        Title = new Label { Name = "Title", Text = title, ThemeTypeVariation = "WindowTitle", Visible = title.Length > 0 };
        Body = new VBoxContainer { Name = "Body", ThemeTypeVariation = "WindowBody" };
        Buttons = new HBoxContainer { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.End, Visible = false };

        Column.AddChild(Title);
        Column.AddChild(Body);
        // The parchment is drawn at the body's rectangle, so the panel has to redraw whenever the
        // body moves or resizes.
        Body.ItemRectChanged += QueueRedraw;
        Column.AddChild(Buttons);
        AddChild(Column);
    }

    public VBoxContainer Column { get; }
    public Label Title { get; }
    public VBoxContainer Body { get; }
    public HBoxContainer Buttons { get; }

    /// <summary>Widest the menu may grow, in the shell's measure steps;
    /// its look stays the same at every supported scale (DEC-041 "what
    /// makes the menu system" 6).</summary>
    public int WidthSteps { get; set; } = 12;

    /// <summary>When set, the panel holds only its text: it is as wide as
    /// the text needs, never wider than the width cap, and never widens
    /// after text is added. Short notifications and asks (DEC-041 "what
    /// makes the menu system" 9).</summary>
    public bool FitsText { get; init; }

    /// <summary>Where a <see cref="FitsText" /> message speaks from. On
    /// screen it sits below this control, or above it when there is no
    /// room (DEC-041 "what makes the menu system" 4).</summary>
    public Control BubbleAnchor { get; init; }

    public Button AddButton(string name, string text, Action pressed, bool primary = false)
    {
        var button = new Button { Name = name, Text = text };
        if (!primary)
        {
            button.ThemeTypeVariation = "SecondaryButton";
        }

        button.Pressed += pressed;
        Buttons.AddChild(button);
        // The button row stays hidden until its first button is added.
        Buttons.Visible = true;
        return button;
    }

    /// <summary>A page footer button, left aligned and the page's width.
    /// Primary by default: a page's one choice is stated, not pressed
    /// (Visual Design "Buttons").</summary>
    public Button AddMenuButton(string name, string text, Action pressed, bool primary = true)
    {
        var button = new Button { Name = name, Text = text, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        if (!primary)
        {
            button.ThemeTypeVariation = "SecondaryButton";
        }

        button.Pressed += pressed;
        Body.AddChild(button);
        return button;
    }

    /// <summary>An empty strip that holds out what is above it from what
    /// is below, and passes pointer events through (Visual Design
    /// "Buttons": relieved from the buttons it touches by the same gap).</summary>
    public Control AddGap(string name)
    {
        var gap = new Control { Name = name, MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(0, 6) };
        Body.AddChild(gap);
        return gap;
    }

    /// <summary>A note of a page's own: a small panel across the body,
    /// <c>accent-soft</c> with ordinary text, under the body's own name
    /// (Visual Design "Notes").</summary>
    public PanelContainer AddNotice(string name, string text)
    {
        var box = new PanelContainer { Name = name, MouseFilter = MouseFilterEnum.Ignore };
        var note = new Label { Name = "Text", Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, ThemeTypeVariation = "LabelMuted" };
        box.AddChild(note);
        Body.AddChild(box);
        _notices.Add(box);
        // Every notice is restyled on each add. Before the theme tokens resolve this does nothing,
        // and ApplyTokens restyles them later.
        StyleNotices();
        return box;
    }

    private void StyleNotices()
    {
        if (!Themed())
        {
            return;
        }

        var tokens = new UiTokens(Body);
        foreach (var box in _notices)
        {
            var note = new StyleBoxFlat { BgColor = tokens.Colour("accent-soft") };
            note.SetCornerRadiusAll(tokens.Radius(TokenRadius.Medium));
            note.ContentMarginLeft = note.ContentMarginRight = tokens.Space(2);
            note.ContentMarginTop = note.ContentMarginBottom = tokens.Space(1);
            box.AddThemeStyleboxOverride("panel", note);

            if (box.GetNodeOrNull<Label>("Text") is { } text)
            {
                text.AddThemeColorOverride("font_color", Body.GetThemeColor("font_color", "Label"));
                // The note's text is as wide as the panel's minimum width, less the panel's chrome
                // and the note's margins, floored at 0. This reads CustomMinimumSize, so it must
                // run after ApplyTokens sets the width.
                text.CustomMinimumSize = new Vector2(
                    Math.Max(0, CustomMinimumSize.X - Chrome() - note.ContentMarginLeft - note.ContentMarginRight), 0);
            }
        }
    }

    /// <summary>A prose paragraph on the page. <paramref name="muted" />
    /// makes it the <c>ink-muted</c> slot of the type scale, read as
    /// written rather than as shouted.</summary>
    public Label AddText(string name, string text, bool muted = false)
    {
        var label = new Label
        {
            Name = name,
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ThemeTypeVariation = muted ? "LabelMuted" : "",
        };
        Body.AddChild(label);
        _texts.Add(label);
        // Text added before the panel enters the tree is not fitted here; the Ready notification
        // fits it later.
        FitText();
        return label;
    }

    public override void _Draw()
    {
        if (!UiSkin.Worn(this))
        {
            return;
        }

        var area = new Rect2(Vector2.Zero, Size);

        /* The chrome: grown out past the panel's own edge, so there is
           still a frame to fit the ornaments into when the page has no
           room to spare inside. */
        var grown = area.Grow(6);
        // The frame extends 6 past the panel and the parchment extends 4 past the body, so the
        // frame's margins still hold the fittings.
        DrawStyleBox(UiSkin.Frame, grown);

        /* The page stands on its parchment, drawn where the body stands
           and grown a little past it, and the ornaments go into the
           chrome's own margins (DEC-043 "look"). */
        if (Body.Visible && Body.Size.Y > 0)
        {
            var skin = UiSkin.Page;
            var parchment = new Rect2(Column.Position + Body.Position, Body.Size);
            DrawStyleBox(skin, parchment.Grow(4));
        }

        UiSkin.DrawFittings(this, grown, 1);

        if (!Title.Visible)
        {
            return;
        }

        /* The title's own line, under it — and, where this is a menu
           page, its seal at the left end of that line. */
        var titleArea = new Rect2(Column.Position + Title.Position, Title.Size);
        var emblem = UiSkin.Emblem(Name.ToString());
        if (emblem is { } mark)
        {
            UiSkin.DrawEmblem(this, titleArea, mark);
        }

        /* The rule sits the gap between the title and the body that
           follows it down to its middle: a hairline between title and
           content, not a line through them. */
        var gap = Body.Visible ? Column.Position.Y + Body.Position.Y - 4 - titleArea.End.Y : 0;
        UiSkin.DrawTitleRule(this, titleArea.Position.X, titleArea.End.X, titleArea.End.Y + gap / 2);
    }

    public override void _Notification(int what)
    {
        // The holder is the parent at the time of entry. It is dropped on exit, so a bubble that
        // is reparented follows its new parent.
        if (FitsText && what == NotificationEnterTree)
        {
            WatchHolder(GetParent() as Control);
        }

        if (FitsText && what == NotificationExitTree)
        {
            WatchHolder(null);
        }

        // Tokens are also applied on tree entry, because theme constants only resolve inside the
        // tree.
        if (what == NotificationThemeChanged || what == NotificationEnterTree)
        {
            ApplyTokens();
        }

        if (what == NotificationReady)
        {
            FitText();
        }

        if (FitsText && what == NotificationResized)
        {
            KeepOnScreen();
        }
    }

    private void WatchHolder(Control holder)
    {
        // The old holder may already be freed. Unsubscribing from a freed object is skipped.
        if (_holder is not null && GodotObject.IsInstanceValid(_holder))
        {
            _holder.Resized -= HolderResized;
        }

        _holder = holder;

        if (_holder is not null)
        {
            _holder.Resized += HolderResized;
        }
    }

    private void HolderResized()
    {
        FitText();
        KeepOnScreen();
    }

    private void FitText()
    {
        if (!FitsText || !Themed())
        {
            return;
        }

        var tokens = new UiTokens(this);
        var pad = tokens.Space(2);
        var rail = Buttons.Visible ? Buttons.GetCombinedMinimumSize().X : 0;
        // Only a holder with a width caps the text. For example, a width of 800 with a pad of 8
        // and chrome of 20 leaves 764. Otherwise the width is unbounded.
        var available = _holder is { Size: { X: > 0 } } holder ? holder.Size.X - 2 * pad - Chrome() : float.MaxValue;

        foreach (var text in _texts)
        {
            if (!text.IsInsideTree())
            {
                continue;
            }

            var size = text.GetThemeFontSize("font_size");
            // For example, a font size of 24 against a body size of 16 gives a scale of 1.5.
            var scale = (float)size / tokens.TextBody;

            /* The bubble's token proportions scale with this font,
               the same rule the chrome lines follow. */
            var desired = tokens.BubbleWidth * scale;
            // The minimum width is never narrower than the button row, so the buttons are not
            // squeezed.
            var designed = Math.Max(tokens.BubbleWidthMin * scale, rail);
            // This keeps the clamp's upper bound at or above its lower bound, since Math.Clamp
            // throws when min exceeds max.
            var wrap = Math.Max(designed, desired);
            var longest = text.GetThemeFont("font")
                .GetMultilineStringSize(text.Text, 0, -1, size).X;
            var wanted = Math.Clamp(MathF.Ceiling(longest + text.GetThemeStylebox("normal").GetMinimumSize().X), designed, wrap);

            /* A small panel grows to the text it carries — a line only
               as wide as it needs to be — and takes what is left of the
               view over when the text is longer. */
            text.CustomMinimumSize = new Vector2(Math.Min(wanted, available), 0);
        }

        /* The layout pass resizes the panel to that widest minimum —
           one frame late, which is enough to leave a bubble too wide
           until the next line arrives. Measure once the tree has
           settled, and keep what it measures on the view
           (DEC-041 "what makes the menu system" 4, 9). */
        Callable.From(ShrinkToContent).CallDeferred();
    }

    private void ShrinkToContent()
    {
        // The panel can be freed or removed between scheduling and this call.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
        {
            return;
        }

        // ResetSize shrinks the panel back to its current minimum, so it loses width from earlier,
        // longer text.
        ResetSize();
        KeepOnScreen();
    }

    private float Chrome() =>
        GetThemeStylebox("panel").GetMinimumSize().X;

    /// <summary>Tuck a bubble onto the view (DEC-041 "what makes the menu
    /// system" 4): placed under the speaker or the world point it came
    /// from when that is on screen, and back onto the view when the
    /// message would run off it — nothing a persona or the client says
    /// sits where the player cannot read it. Called when the bubble is
    /// placed, when it resizes, and when its holder resizes.</summary>
    private void KeepOnScreen()
    {
        if (_holder is null || !Themed())
        {
            return;
        }

        var tokens = new UiTokens(this);
        float pad = tokens.Space(2);
        var view = _holder.Size;

        var position = Position;
        if (AnchorShown())
        {
            var above = BubbleAnchor.GetGlobalRect();
            above.Position -= _holder.GlobalPosition;
            float gap = tokens.Space(1);
            var below = above.End.Y + gap;
            // The bubble goes below the anchor when it fits inside the bottom pad; otherwise it
            // goes above the anchor, even if that runs off the top until the clamp below.
            position = new Vector2(above.Position.X,
                below + Size.Y <= view.Y - pad ? below : above.Position.Y - gap - Size.Y);
        }

        /* And back onto the holder when it is still too long — or too
           wide, for a holder the player can move about. */
        var x = Math.Clamp(position.X, pad, Math.Max(pad, view.X - Size.X - pad));
        var y = Math.Clamp(position.Y, pad, Math.Max(pad, view.Y - Size.Y - pad));
        if (x != Position.X || y != Position.Y)
        {
            Position = new Vector2(x, y);
        }
    }

    /// <summary>
    /// Tokens count as present only once the theme defines the "space_1" constant under the
    /// "Tokens" type. Every token-driven step waits for that.
    /// </summary>
    private bool Themed() =>
        IsInsideTree() && HasThemeConstant("space_1", "Tokens");

    private bool AnchorShown() =>
        BubbleAnchor is not null && GodotObject.IsInstanceValid(BubbleAnchor) && BubbleAnchor.IsInsideTree();

    /// <summary>The padding, the gaps, the button separation and the
    /// menu's width all read off the measure, so the whole screen moves
    /// together when the tokens are scaled (Visual Design "What to Drive
    /// by a Scale Factor When Scaling the UI").</summary>
    private void ApplyTokens()
    {
        if (!IsInsideTree() || !HasThemeConstant("space_1", "Tokens"))
        {
            return;
        }

        var tokens = new UiTokens(this);
        var pad = tokens.Space(2);

        Column.AddThemeConstantOverride("separation", tokens.Space(3));
        Body.AddThemeConstantOverride("separation", pad);
        Buttons.AddThemeConstantOverride("separation", pad);

        /* The title is the heading's type (Visual Design "Typography"):
           the page's look earns it its own size and colour rather than
           leaving it where the shared label theme put it — and on a worn
           page it is set in the page's hand. */
        var worn = UiSkin.Worn(this);
        if (worn)
        {
            /* On a menu page it is the heading on the work's own face —
               the chrome line and the rule under it are that page's
               alone (DEC-043 "look"). */
            Title.RemoveThemeColorOverride("font_color");
            if (UiSkin.Emblem(Name.ToString()) is not null)
            {
                // The left margin of 42 leaves room for the emblem drawn at the start of the title
                // line.
                Title.AddThemeStyleboxOverride("normal",
                    new StyleBoxEmpty { ContentMarginLeft = 42 });
            }
            else
            {
                Title.RemoveThemeStyleboxOverride("normal");
            }
        }
        else
        {
            Title.AddThemeColorOverride("font_color", GetThemeColor("font_color", "Label"));
            Title.RemoveThemeStyleboxOverride("normal");
        }
        Body.Theme = worn ? UiSkin.LoadPage() : null;
        QueueRedraw();

        if (WidthSteps > 0)
        {
            // For example, with Space(6) at 48, the default of 12 steps gives a minimum width of
            // 576. A value of zero or less leaves the existing minimum alone.
            CustomMinimumSize = new Vector2(tokens.Space(6) * WidthSteps, 0);
        }

        // Notices and text are sized from the width set just above, so they must follow it.
        StyleNotices();
        FitText();
    }
}
