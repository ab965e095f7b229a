/*
 * Builds and rebuilds the Godot controls for one dialogue node: a header with the portrait, role
 * and text lines, then a column of choice, service and goodbye buttons plus locked rows for gated
 * choices. ShowNode clears and refills the containers from a DialogueModel, and the constructor
 * and later node changes both go through it. Button presses are passed on through the Chose,
 * Trade, Bank, Render and Goodbye events rather than handled here. _buttons and _gated record what
 * the current node created, and they drive focus, the reordering of locked rows, and StateText.
 */
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Dialogue;

// The dialogue window at bottom-centre (requirements.ui.md "Dialogue").
// It shows one node at a time.
public partial class DialoguePanel : WindowContent
{
    // The exported position in `WindowLayout` coords: lower centre.
    public const float PositionY = 0.68f;

    private readonly ILocalizer _text;
    private readonly VBoxContainer _lines;
    private readonly NpcPortrait _portrait;
    private readonly Label _role;
    private readonly VBoxContainer _choices;
    /// <summary>
    /// Replaced by each ShowNode call. Title, StateText and AddTrade always read the current model.
    /// </summary>
    private DialogueModel _model;

    /// <summary>
    /// Holds the buttons in the order they were added to _choices. The first one gets focus, and
    /// StateText lists them all.
    /// </summary>
    private readonly List<Button> _buttons = [];
    /// <summary>
    /// Holds the names of the locked rows (Gated plus the choice index) built for the current node.
    /// ShowNode uses them to find and move the rows once all buttons exist.
    /// </summary>
    private readonly List<string> _gated = [];

    public DialoguePanel(DialogueModel model, ILocalizer text)
    {
        _model = model;
        _text = text;
        Name = "DialoguePanel";
        WindowTag = "dialogue";
        Dockable = false;
        CanPin = false;

        // The 420 px minimum sets the narrowest window width. The line labels ask for 336 px so
        // they fit beside the portrait.
        var column = new VBoxContainer { Name = "Column", CustomMinimumSize = new Vector2(420f, 0f) };
        column.AddThemeConstantOverride("separation", 10);
        AddChild(column);

        // Quest-book layout: portrait on the left, name/role at the top, body to the right.
        var head = new HBoxContainer { Name = "Head" };
        head.AddThemeConstantOverride("separation", 12);
        column.AddChild(head);

        _portrait = new NpcPortrait { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        head.AddChild(_portrait);

        var body = new VBoxContainer { Name = "Text" };
        body.AddThemeConstantOverride("separation", 4);
        head.AddChild(body);

        _role = new Label { Name = "Role", ThemeTypeVariation = "Kicker", Uppercase = true };
        body.AddChild(_role);

        _lines = new VBoxContainer { Name = "Lines" };
        _lines.AddThemeConstantOverride("separation", 6);
        body.AddChild(_lines);

        _choices = new VBoxContainer { Name = "Choices" };
        _choices.AddThemeConstantOverride("separation", 4);
        column.AddChild(_choices);

        // Builds the first node's content before the minimum size is measured below.
        ShowNode(model);

        // Grow to the laid-out content (including the gated rows once placed),
        // and re-grow whenever it changes.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        // Keeps the window sized correctly as ShowNode swaps in content of a different size.
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    /// <summary>
    /// Chose carries the node's choice index, not the button's position on screen, so hidden
    /// choices that are skipped do not shift the numbers.
    /// </summary>
    public event System.Action<int>? Chose;
    public event System.Action? Trade;
    public event System.Action? Bank;
    public event System.Action? Render;
    public event System.Action? Goodbye;

    public DialogueModel Model => _model;
    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings) with { DefaultPositionY = PositionY };
    public override string Title => _text.Get(_model.NameKey);

    // The interactive buttons, in on-screen order.
    public IReadOnlyList<Button> Buttons => _buttons;

    public override void OnShown()
    {
        base.OnShown();
        FocusFirst();
    }

    // Swap in a node or a fresh greeting (the open) and refocus the first button.
    public void ShowNode(DialogueModel model)
    {
        _model = model;
        Clear(_lines);
        Clear(_choices);
        _buttons.Clear();
        _gated.Clear();
        _portrait.SetLook(model.Npc?.Look ?? "");
        // The role label is hidden when RoleKey is empty (no NPC) or when its localized text is
        // empty.
        _role.Text = model.RoleKey.Length > 0 ? _text.Get(model.RoleKey) : "";
        _role.Visible = _role.Text.Length > 0;

        foreach (var key in model.Lines)
        {
            _lines.AddChild(new Label
            {
                Name = "Line" + _lines.GetChildCount(),
                Text = _text.Get(key),
                AutowrapMode = global::Godot.TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(336f, 0f),
            });
        }

        // traded starts true when the NPC offers no services, so nothing is inserted. Otherwise it
        // turns true once AddTrade runs, so the service buttons appear only once.
        var traded = !model.Trades && !model.Banks && !model.Renders;
        var quit = false;
        foreach (var c in model.Choices)
        {
            // Service buttons go just before the first ending choice. For example, choices Ask and
            // Leave (ends) from a vendor give the order Ask, Trade, Leave.
            if (c.Ends && !traded)
            {
                AddTrade(ref traded);
            }

            var index = c.Index;
            // Ending choices use the secondary style. The lambda captures the copied index.
            var button = AddButton("Choice" + index, _text.Get(c.Key), () => Chose?.Invoke(index), c.Ends);
            if (c.Tag.Length > 0)
            {
                AddTag(button, _text.Get(c.Tag), true);
            }

            UiSkin.Badge(button, ChoiceGlyph(c));
            // quit records whether any choice ends the dialogue, which decides whether the Goodbye
            // button is needed.
            quit |= c.Ends;
        }

        // Locked rows are appended after the choice buttons here and moved into place further
        // down.
        AddAllGated(model);

        // If no ending choice came up in the loop, the service buttons follow the locked rows.
        if (!traded)
        {
            AddTrade(ref traded);
        }

        // Without an ending choice, add the escape.
        if (!quit)
        {
            // This fallback button is secondary and raises Goodbye rather than Chose.
            UiSkin.Badge(AddButton("Goodbye", _text.Get("ui.dialogue.goodbye"), () => Goodbye?.Invoke(), secondary: true), SkinGlyph.Cross);
        }

        // Moves each locked row, in order, to the index the last button held, counting up. For
        // example, with children Ask, Leave (ends), Gated2, Leave sits at index 1, so Gated2 moves
        // to 1, giving Ask, Gated2, Leave.
        if (_gated.Count > 0 && _buttons.Count > 0)
        {
            var kids = _choices.GetChildren();
            var gate = kids.IndexOf(_buttons[^1]);
            if (gate >= 0)
            {
                foreach (var name in _gated)
                {
                    if (_choices.GetNodeOrNull(name) is { } row)
                    {
                        _choices.MoveChild(row, gate++);
                    }
                }
            }
        }

        // Focusing is skipped while Frame is null. OnShown focuses the first button when the panel
        // is first displayed.
        if (Frame != null)
        {
            FocusFirst();
        }
    }

    /// <summary>
    /// Returns a one-line snapshot such as "node=4 seq=2 lines=a|b choices=Choice0,Goodbye
    /// focus=Choice0 gated=Gated1 tags=... portrait=...". focus is "-" when the focus owner is not
    /// one of this node's buttons.
    /// </summary>
    public string StateText()
    {
        var buttons = new List<string>();
        foreach (var b in _buttons)
        {
            buttons.Add(b.Name);
        }

        var lines = new List<string>(_model.Lines);
        var focusOwner = GetViewport()?.GuiGetFocusOwner();
        var focus = focusOwner is Button fb && _buttons.Contains(fb) ? (string)fb.Name : "-";
        var tags = new List<string>();
        foreach (var b in _buttons)
        {
            if (b.GetNodeOrNull<Label>("Tag") is { } tag)
            {
                // Spaces in the tag text become underscores so that the fields stay separated by
                // spaces.
                tags.Add($"{b.Name}:{tag.Text.Replace(' ', '_')}");
            }
        }

        return $"node={_model.Open.Node} seq={_model.Open.Seq} lines={string.Join("|", lines)} "
             + $"choices={string.Join(",", buttons)} focus={focus} gated={string.Join(",", _gated)} tags={string.Join(",", tags)} portrait={_portrait.Look}";
    }

    /// <summary>
    /// Sets traded first so that callers add the service buttons at most once per node. Buttons
    /// come in Trade, Bank, Render order for whichever flags are set.
    /// </summary>
    private void AddTrade(ref bool traded)
    {
        traded = true;
        if (_model.Trades)
        {
            UiSkin.Badge(AddButton("Trade", _text.Get("ui.dialogue.trade"), () => Trade?.Invoke()), SkinGlyph.Coin);
        }

        if (_model.Banks)
        {
            UiSkin.Badge(AddButton("Bank", _text.Get("ui.dialogue.bank"), () => Bank?.Invoke()), SkinGlyph.Sack);
        }

        if (_model.Renders)
        {
            UiSkin.Badge(AddButton("Render", _text.Get("ui.dialogue.render"), () => Render?.Invoke()), SkinGlyph.Hammer);
        }
    }

    private void AddAllGated(DialogueModel model)
    {
        foreach (var g in model.Gated)
        {
            AddGated(g);
        }
    }

    /// <summary>
    /// Builds a locked row with a lock glyph, the muted choice text and a need tag. Every part
    /// ignores the mouse, and the row is not added to _buttons, so it never takes focus.
    /// </summary>
    private void AddGated(DialogueGatedView g)
    {
        var row = new PanelContainer
        {
            Name = "Gated" + g.Index,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0f, 0f, 0f, 0.12f),
            BorderColor = new Color("#a8957a", 0.55f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomLeft = 4,
            CornerRadiusBottomRight = 4,
            ContentMarginLeft = 10f,
            ContentMarginRight = 10f,
            ContentMarginTop = 6f,
            ContentMarginBottom = 6f,
        });

        var line = new HBoxContainer
        {
            Name = "Line",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddChild(line);
        line.AddChild(new TextureRect
        {
            Name = "Lock",
            Texture = UiSkin.Glyph(SkinGlyph.Lock),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(22f, 22f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        line.AddChild(new Label
        {
            Name = "Text",
            Text = _text.Get(g.Key),
            ThemeTypeVariation = "LabelMuted",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        });

        _choices.AddChild(row);
        var tag = Tag(Need(g), false);
        tag.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        line.AddChild(tag);
        // The recorded name is what ShowNode uses to find and move this row, and what StateText
        // reports.
        _gated.Add(row.Name);
    }

    /// <summary>
    /// A hand-in tag gets the turn-in glyph, an untagged choice gets the question glyph, and any
    /// other tag gets the quest glyph.
    /// </summary>
    private static SkinGlyph ChoiceGlyph(DialogueChoiceView c) => c.Tag switch
    {
        "ui.dialogue.tag_hand_in" => SkinGlyph.TurnIn,
        null or "" => SkinGlyph.Question,
        _ => SkinGlyph.Quest,
    };

    /// <summary>
    /// Fills in the need text's arguments. Standing uses the faction name, localized from
    /// "ui.faction." plus A in invariant digits (A = 3 gives "ui.faction.3"), and the amount B.
    /// Stoker rank uses A, and other needs take no arguments.
    /// </summary>
    private string Need(DialogueGatedView g) => g.NeedKey switch
    {
        "ui.dialogue.need_standing" => _text.Get(g.NeedKey, _text.Get("ui.faction." + g.A.ToString(CultureInfo.InvariantCulture)), g.B),
        "ui.dialogue.need_stoker_rank" => _text.Get(g.NeedKey, g.A),
        _ => _text.Get(g.NeedKey),
    };

    // The "new quest" / "hand-in" badge, pinned to a button's right edge.
    private static void AddTag(Control host, string text, bool gold)
    {
        var tag = Tag(text, gold);
        // Anchored centre-right and growing to the left, the tag stays 8 px in from the button's
        // right edge whatever its width.
        tag.SetAnchorsPreset(Control.LayoutPreset.CenterRight);
        tag.GrowHorizontal = Control.GrowDirection.Begin;
        tag.GrowVertical = Control.GrowDirection.Both;
        tag.OffsetRight = -8f;
        host.AddChild(tag);
    }

    /// <summary>
    /// gold gives dark text on yellow, used for the tags on choice buttons; otherwise it gives
    /// light text on brown, used for the needs on locked rows. The name "Tag" is what StateText
    /// looks for on each button.
    /// </summary>
    private static Label Tag(string text, bool gold)
    {
        var tag = new Label
        {
            Name = "Tag",
            Text = text,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center,
        };
        tag.AddThemeFontSizeOverride("font_size", 11);
        tag.AddThemeColorOverride("font_color", gold ? new Color("#5a3e2b") : new Color("#e9d6b4"));
        tag.AddThemeStyleboxOverride("normal", new StyleBoxFlat
        {
            BgColor = gold ? new Color("#ffd36b") : new Color("#6b5a48"),
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomLeft = 3,
            CornerRadiusBottomRight = 3,
            ContentMarginLeft = 6f,
            ContentMarginRight = 6f,
            ContentMarginTop = 1f,
            ContentMarginBottom = 1f,
        });
        return tag;
    }

    /// <summary>
    /// Every interactive button is created here, so _buttons matches their order in _choices.
    /// secondary applies the SecondaryButton theme variation.
    /// </summary>
    private Button AddButton(string name, string text, System.Action pressed, bool secondary = false)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            Alignment = global::Godot.HorizontalAlignment.Left,
            ThemeTypeVariation = secondary ? "SecondaryButton" : "",
            FocusMode = global::Godot.Control.FocusModeEnum.All,
        };
        button.Pressed += pressed;
        _choices.AddChild(button);
        _buttons.Add(button);
        return button;
    }

    private void FocusFirst()
    {
        if (_buttons.Count > 0)
        {
            // Deferred so the focus grab runs after the current rebuild has finished.
            _buttons[0].CallDeferred(global::Godot.Control.MethodName.GrabFocus);
        }
    }

    private static void Clear(Node box)
    {
        // QueueFree alone would leave the old child in the container until it is freed later.
        // Removing it first keeps the child counts, and reused names such as Choice0 or Line0,
        // correct for the rebuild.
        foreach (var child in box.GetChildren())
        {
            box.RemoveChild(child);
            child.QueueFree();
        }
    }
}
