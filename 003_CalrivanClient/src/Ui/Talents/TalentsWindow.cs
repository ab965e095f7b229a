/*
 * Builds a Godot talents panel from a TalentsModel snapshot and rebuilds it from scratch whenever
 * new facts arrive through Show. The panel has a header with two build buttons and the talent
 * points left, one tab per spec tree, and the tiers of the shown tree beside a detail panel. Below
 * these sit an attribute row and a four-slot ability bar with an optional picker. The window
 * changes no talents itself: presses and gamepad shortcuts raise events such as Rank, Refund,
 * Spend, Bind and TreeChanged. Across rebuilds it carries only the model, the rejection text, the
 * open picker slot and the node being explained, and it restores focus by button name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Ui.Talents.Model;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using Godot;

namespace Calrivan.Client.Ui.Talents;

/// <summary>
/// The talents window: pick a spec tree and spend points on its nodes. One tree is shown at a
/// time, chosen by tabs.
/// </summary>
public partial class TalentsWindow : WindowContent
{
    /// <summary>The default vertical position of the window.</summary>
    public const float PositionY = 0.45f;

    /// <summary>
    /// Starts from the base settings, lets WindowFit size the window to its content, and overrides
    /// only the default vertical position.
    /// </summary>
    public override WindowSettings Settings =>
        WindowFit.ContentSized(base.Settings) with { DefaultPositionY = PositionY };

    /// <summary>
    /// Looked up through the localizer on each read rather than cached.
    /// </summary>
    public override string Title => _text.Get("ui.talents.title");

    private readonly ILocalizer _text;

    /// <summary>The width of one node tile.</summary>
    private const int TileWidth = 240;

    /// <summary>The detail line is this minus its panel's padding — or the panel pushes too.</summary>
    private const int DetailWidth = 300;
    /// <summary>
    /// The one child that holds every section; Show empties and refills it on every rebuild.
    /// </summary>
    private readonly VBoxContainer _root = new() { Name = "Root" };
    /// <summary>
    /// Every button made by the latest rebuild, in creation order; Show clears it, and focus
    /// restore, FocusNamed, LinkRows and StateText all search it.
    /// </summary>
    private readonly List<Button> _buttons = [];
    /// <summary>
    /// The latest snapshot; handlers that rebuild without new facts (SlotPressed, Choose, the B
    /// button) pass it back into Show.
    /// </summary>
    private TalentsModel _model;

    /// <summary>Why the last action was refused, already localised; empty when it succeeded.</summary>
    private string _reject = "";

    /// <summary>Dims a tier that is not open yet.</summary>
    private static readonly Color Locked = new(1, 1, 1, 0.55f);

    /// <summary>The bar slot open for choosing; -1 none.</summary>
    private int _choosing = -1;

    /// <summary>The node the detail explains; 0 none.</summary>
    private uint _detailNode;
    /// <summary>
    /// Reassigned by each Body build; until the first one it holds a box that is not in the tree.
    /// </summary>
    private VBoxContainer _detail = new();

    /// <param name="model">The current facts.</param>
    /// <param name="text">Localised text.</param>
    public TalentsWindow(TalentsModel model, ILocalizer text)
    {
        // Set before Show runs so Show's tree comparison sees the same model on the first call and
        // leaves _detailNode at 0.
        _model = model;
        _text = text;
        Name = "TalentsWindow";
        WindowTag = "talents";
        Dockable = false;
        CanPin = false;
        _root.AddThemeConstantOverride("separation", 10);
        AddChild(_root);
        // This first build happens before the window is in a tree, so GetViewport returns null and
        // no earlier focus is remembered.
        Show(model, "");
        // The window's minimum follows the root's combined minimum, and the handler below keeps it
        // in step as rebuilds change the content.
        CustomMinimumSize = _root.GetCombinedMinimumSize();
        _root.MinimumSizeChanged += () => CustomMinimumSize = _root.GetCombinedMinimumSize();
    }

    /// <summary>
    /// Rank carries a node's Node value from a left press; Refund comes from a right press or the
    /// gamepad Y button on a learned node.
    /// </summary>
    public event Action<uint>? Rank;
    public event Action<uint>? Refund;
    public event Action<CoreAttribute>? Spend;
    public event Action<CoreAttribute>? RefundAttribute;

    /// <summary>Slot, kind, and the spell id or socket (ignored for a clear).</summary>
    public event Action<int, AbilityKind, uint>? Bind;

    /// <summary>Which build you are wearing.</summary>
    public event Action<int>? Switch;

    /// <summary>Which spec tree is shown.</summary>
    public event Action<int>? TreeChanged;

    /// <summary>
    /// The snapshot last passed to Show.
    /// </summary>
    public TalentsModel Model => _model;

    /// <summary>Every button, in build order — for focus and input navigation.</summary>
    public IReadOnlyList<Button> Buttons => _buttons;


    public override void OnShown()
    {
        base.OnShown();
        // Puts focus on the first tree tab each time the window is shown.
        FocusFirst();
    }

    /// <summary>Show new facts and the last outcome.</summary>
    public void Show(TalentsModel model, string rejectKey)
    {
        // Remember the button you were on by name; the rebuild replaces every button.
        Button? prior = GetViewport()?.GuiGetFocusOwner() as Button;
        // Only a button from this window's own list counts; a focus owner elsewhere in the
        // viewport is ignored. Names such as "Slot2" stay the same across rebuilds, which is what
        // lets focus return.
        string? focused = prior != null && _buttons.Contains(prior)
            ? prior.Name
            : null;

        // A different tree clears the explained node, so the detail falls back to the new tree's
        // first node; within the same tree the detail stays on the same node.
        if (model.Tree != _model.Tree)
        {
            _detailNode = 0;
        }

        _model = model;
        _reject = rejectKey;
        foreach (Node child in _root.GetChildren())
        {
            // Removing before freeing keeps the old sections out of the root while they wait for
            // deletion, so the new ones keep their exact names such as "Attributes" and "Picks",
            // which LinkRows and FocusNamed match on.
            _root.RemoveChild(child);
            child.QueueFree();
        }

        // Cleared before the sections are built, since each builder appends its own buttons.
        _buttons.Clear();
        // The order here sets both the on-screen order and the order of _buttons: builds, tree
        // tabs, tiles, attribute buttons, bar slots, then any picks.
        _root.AddChild(Header(model));
        _root.AddChild(TreeTabs(model));
        _root.AddChild(Body(model));
        _root.AddChild(Attributes(model));
        _root.AddChild(AbilityBar(model));
        // A 4 px spacer under the bar.
        _root.AddChild(new Control { Name = "Foot", CustomMinimumSize = new Vector2(0, 4) });
        // Deferred to idle time, after this rebuild and any focus calls that follow it have
        // finished.
        CallDeferred(MethodName.LinkRows);

        // Focus is only moved while Frame is set.
        if (Frame == null)
        {
            return;
        }

        if (focused != null)
        {
            // Finds the button of the same name in the new build; the grab is deferred like every
            // focus grab here.
            Button? back = _buttons.Find(b => b.Name == focused);
            if (back != null)
            {
                back.CallDeferred(Control.MethodName.GrabFocus);
                return;
            }
        }

        // Reached when the old button is gone, for example a pick button after the picker closed.
        FocusFirst();
    }

    /// <summary>The level, the points, the two builds.</summary>
    private HBoxContainer Header(TalentsModel m)
    {
        HBoxContainer row = new() { Name = "Header" };
        row.AddThemeConstantOverride("separation", 4);
        // Build 0 is labelled A and build 1 is labelled B.
        for (int i = 0; i < 2; i++)
        {
            // Copied so each closure raises Switch with its own index.
            int build = i;
            string label = _text.Get("ui.talents.build", i == 0 ? "A" : "B");
            // The cooldown clock is shown only on the build not being worn, and only while
            // SwitchMsLeft is above zero.
            if (i != m.ActiveBuild && m.SwitchMsLeft > 0)
            {
                label += "  " + TalentsModel.Clock(m.SwitchMsLeft);
            }

            // Named "BuildA" or "BuildB" so focus can find them again after a rebuild.
            Button b = AddButton(row, "Build" + (i == 0 ? "A" : "B"), label,
                () => Switch?.Invoke(build), "SecondaryButton");
            b.CustomMinimumSize = new Vector2(110, 0);
            b.Alignment = HorizontalAlignment.Center;
            // Gives the worn build the pressed look.
            Selected(b, i == m.ActiveBuild);
            b.TooltipText = _text.Get("ui.talents.build_tip");
        }

        // Pushes the points readout to the right edge.
        row.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        Label pts = Text("PointsLeft",
            _text.Get("ui.talents.points_left", N(m.TalentsLeft)), "Readout");
        pts.TooltipText = _text.Get("ui.talents.points_tip");
        // Labels ignore the mouse by default; Pass lets this one take hover for its tooltip while
        // still passing events up to its parent.
        pts.MouseFilter = MouseFilterEnum.Pass;
        row.AddChild(pts);
        return row;
    }

    /// <summary>One tab per tree, with the points spent in each.</summary>
    private HBoxContainer TreeTabs(TalentsModel m)
    {
        HBoxContainer row = new() { Name = "Trees" };
        row.AddThemeConstantOverride("separation", 4);
        for (int k = 0; k < m.Tabs.Count; k++)
        {
            // For-loop variables are shared across iterations in C#, so the closure captures this
            // copy instead of the final k.
            int tree = k;
            string name = _text.Get(TalentText.NameKey(m.Tabs[k].Id));
            // The spent count follows the name after two spaces, and only when it is above zero.
            string label = m.Tabs[k].Spent > 0 ? name + "  " + N(m.Tabs[k].Spent) : name;
            // Tabs are named Tree0, Tree1 and so on, which FocusFirst looks for; pressing one only
            // raises TreeChanged and does not change m.Tree.
            Button b = AddButton(row, "Tree" + k, label, () => TreeChanged?.Invoke(tree), "GhostButton");
            UiSkin.Badge(b, TreeGlyph(m.Tabs[k].Id), 26);
            // The tab of the shown tree looks pressed.
            Selected(b, k == m.Tree);
            if (m.Tabs[k].Spent > 0)
            {
                b.TooltipText = _text.Get("ui.talents.tree_spent", N(m.Tabs[k].Spent), name);
            }
        }

        return row;
    }

    /// <summary>The tiers and the detail of the focused node.</summary>
    private HBoxContainer Body(TalentsModel m)
    {
        HBoxContainer body = new() { Name = "Body" };
        body.AddThemeConstantOverride("separation", 14);

        // The tier column is kept at least 280 px wide.
        VBoxContainer tree = new() { Name = "Tree", CustomMinimumSize = new Vector2(280, 0) };
        tree.AddThemeConstantOverride("separation", 6);
        body.AddChild(tree);
        foreach (TalentTierView t in m.Tiers)
        {
            HBoxContainer row = new() { Name = "Tier" + t.Tier };
            row.AddThemeConstantOverride("separation", 6);
            // Tiers 1 to 6 get Roman numerals; any other tier number is shown in digits.
            Label num = Text("Numeral", Roman(t.Tier), "Heading");
            num.CustomMinimumSize = new Vector2(34, 0);
            num.HorizontalAlignment = HorizontalAlignment.Center;
            row.AddChild(num);
            foreach (TalentNodeView n in t.Nodes)
            {
                row.AddChild(Tile(m, t, n));
            }

            tree.AddChild(row);
        }

        // The same 300 px width as DetailWidth; Line narrows its labels by 28 px to fit inside
        // this panel's padding.
        PanelContainer detail = new()
        {
            Name = "Detail",
            ThemeTypeVariation = "ReadoutWell",
            CustomMinimumSize = new Vector2(300, 0),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Replaces the previous detail box, which is freed along with the old Body.
        _detail = new VBoxContainer { Name = "Box" };
        _detail.AddThemeConstantOverride("separation", 6);
        detail.AddChild(_detail);
        body.AddChild(detail);

        // Keeps the remembered node when the model still finds it; otherwise it uses the first
        // node of the first non-empty tier, and null leaves the detail empty.
        ShowDetail((_detailNode != 0 ? m.Node(_detailNode) : null) ?? FirstNode(m));
        return body;
    }

    /// <summary>One node; its state reads before its words.</summary>
    private Button Tile(TalentsModel m, TalentTierView tier, TalentNodeView n)
    {
        Button b = new()
        {
            // One node id embeds its tree id, so two trees share none.
            Name = "Node" + n.Id.Replace(':', '_'),
            Text = _text.Get(TalentText.NameKey(n.Id)),
            Alignment = HorizontalAlignment.Left,
            ThemeTypeVariation = "SecondaryButton",
            FocusMode = FocusModeEnum.All,
            CustomMinimumSize = new Vector2(TileWidth, 56),
        };

        // The card carries the art; the rank reads beside the name.
        UiSkin.Badge(b, tier.Open ? TreeGlyph(m.Tabs[m.Tree].Id) : SkinGlyph.Lock, 30);

        // Learned nodes look pressed.
        Selected(b, n.Learned);
        Label rank = Text("Rank", Gate(m, tier, n), "Number");
        // Anchored to the right edge, the label spans from 70 px to 12 px in from that edge, a 58
        // px strip beside the name.
        rank.SetAnchorsPreset(Control.LayoutPreset.RightWide);
        rank.OffsetLeft = -70;
        rank.OffsetRight = -12;
        rank.HorizontalAlignment = HorizontalAlignment.Right;
        // Ignore lets clicks on the rank text reach the button beneath it.
        rank.MouseFilter = MouseFilterEnum.Ignore;
        b.AddChild(rank);
        // The "+ " mark and accent colour appear only when the tier is open, the node can take a
        // rank, and at least one talent point is left.
        if (tier.Open && n.CanRank && m.TalentsLeft > 0)
        {
            rank.Text = "+ " + rank.Text;
            OnTheme(rank, () =>
            {
                // The accent is applied only when the theme defines it under Tokens; otherwise the
                // label keeps its normal colour.
                if (rank.HasThemeColor("accent", "Tokens"))
                {
                    rank.AddThemeColorOverride("font_color", new UiTokens(rank).Colour("accent"));
                }
            });
        }

        b.AccessibilityDescription = _text.Get("ui.talents.rank_long", N(n.Rank), N(n.Ranks));
        if (!tier.Open)
        {
            b.Modulate = Locked;
        }

        // The closures below capture this copy.
        TalentNodeView node = n;
        // A left press only asks for a rank; any refusal comes back as the rejection text of the
        // next Show.
        b.Pressed += () => Rank?.Invoke(node.Node);
        b.GuiInput += e =>
        {
            // Only a right-button press goes on; releases and other buttons return early.
            if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right })
            {
                return;
            }

            Unlearn(node);
            // Accepting the event stops the right click from reaching other controls.
            b.AcceptEvent();
        };
        // Hover and focus both update the detail in place, with no rebuild.
        b.FocusEntered += () => ShowDetail(node);
        b.MouseEntered += () => ShowDetail(node);
        _buttons.Add(b);
        return b;
    }

    /// <summary>Why the tier is shut, in place of a count you cannot reach.</summary>
    private string Gate(TalentsModel m, TalentTierView tier, TalentNodeView n)
    {
        // An open tier shows rank of ranks.
        if (tier.Open)
        {
            return _text.Get("ui.talents.rank", N(n.Rank), N(n.Ranks));
        }

        // A shut tier shows what it still needs. With tier Level 10 and player level 12 the level
        // is met, so it shows the tier's points; at player level 8 it shows level 10.
        return m.Level >= tier.Level
            ? _text.Get("ui.talents.points_short", N(tier.Points))
            : _text.Get("ui.talents.level_short", N(tier.Level));
    }

    /// <summary>The attribute row: what is left to give and the four cores.</summary>
    private HBoxContainer Attributes(TalentsModel m)
    {
        HBoxContainer row = new() { Name = "Attributes" };
        row.AddThemeConstantOverride("separation", 6);
        Label title = Text("AttrTitle",
            _text.Get("ui.talents.attributes_left", N(m.AttributesLeft)), "Heading");
        title.CustomMinimumSize = new Vector2(150, 0);
        title.TooltipText = _text.Get("ui.talents.attributes_tip");
        title.MouseFilter = MouseFilterEnum.Pass;
        row.AddChild(title);
        // One value label and a minus and plus pair for each CoreAttribute, in enum order;
        // LinkRows later chains these buttons by their "Attributes" parent.
        foreach (CoreAttribute attr in Enum.GetValues<CoreAttribute>())
        {
            Label value = Text("Attr" + attr,
                _text.Get("stat." + attr.ToString().ToLowerInvariant()) + "  "
                    + N(m.Slot.Spread[attr]), "");
            value.CustomMinimumSize = new Vector2(96, 0);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(value);
            Button minus = AddButton(row, "Minus" + attr, "−", () => RefundAttribute?.Invoke(attr),
                "SecondaryButton");
            // Minus is disabled when nothing is spread into that attribute, and plus is disabled
            // when no attribute points are left.
            minus.Disabled = m.Slot.Spread[attr] == 0;
            Button plus = AddButton(row, "Plus" + attr, "+", () => Spend?.Invoke(attr),
                "SecondaryButton");
            plus.Disabled = m.AttributesLeft == 0;
        }

        return row;
    }

    /// <summary>The four slots; pressing one shows what may go in it.</summary>
    private VBoxContainer AbilityBar(TalentsModel m)
    {
        VBoxContainer col = new() { Name = "Bar" };
        col.AddThemeConstantOverride("separation", 6);
        HBoxContainer row = new() { Name = "Slots" };
        row.AddThemeConstantOverride("separation", 6);
        col.AddChild(row);
        Label title = Text("BarTitle", _text.Get("ui.talents.bar"), "Heading");
        title.CustomMinimumSize = new Vector2(150, 0);
        title.TooltipText = _text.Get("ui.talents.bar_tip");
        title.MouseFilter = MouseFilterEnum.Pass;
        row.AddChild(title);
        // Slots 0 to 3 are shown and named 1 to 4, as Slot1 to Slot4.
        for (int i = 0; i < 4; i++)
        {
            int slot = i;
            (string key, string arg) = m.BarLabel(i);
            string label = N(i + 1) + "   " + _text.Get(key, arg);
            Button b = AddButton(row, "Slot" + (i + 1), label,
                () => SlotPressed(slot), "SecondaryButton");
            b.CustomMinimumSize = new Vector2(150, 0);
            // The slot whose picker is open looks pressed.
            Selected(b, i == _choosing);
            b.TooltipText = _text.Get("ui.talents.slot_tip", N(i + 1), PadChord(i));
        }

        // The picker row exists only while a slot is open.
        if (_choosing >= 0)
        {
            col.AddChild(Choices(m));
        }

        return col;
    }

    /// <summary>What the open slot may hold: the learned active talents, the runes, or nothing.</summary>
    private HBoxContainer Choices(TalentsModel m)
    {
        HBoxContainer row = new() { Name = "Picks" };
        row.AddThemeConstantOverride("separation", 6);
        Label label = Text("ChooseFor", _text.Get("ui.talents.choose_for", N(_choosing + 1)), "");
        label.CustomMinimumSize = new Vector2(150, 0);
        row.AddChild(label);
        // Walks the taken ranks of the worn slot and keeps only those whose book definition is of
        // Active kind.
        foreach (TalentRankEntry taken in m.Slot.Ranks)
        {
            // Ranks with no matching definition, and passive ones, are skipped.
            if (m.Book.Node(taken.Node) is not (TalentNodeDef def, _) || def.Kind != TalentNodeKind.Active)
            {
                continue;
            }

            // The rank's Node value becomes the binding value.
            uint hash = taken.Node;
            AddButton(row, "Pick" + def.Id.Replace(':', '_'),
                _text.Get(TalentText.NameKey(def.Id)),
                () => Choose(AbilityKind.Talent, hash), "SecondaryButton");
        }

        // Two rune sockets, 0 and 1, labelled 1 and 2.
        for (uint i = 0; i < 2; i++)
        {
            uint socket = i;
            AddButton(row, "PickRune" + (i + 1), _text.Get("ui.talents.bar_rune", N((int)i + 1)),
                () => Choose(AbilityKind.RuneSocket, socket), "SecondaryButton");
        }

        // Clearing binds Empty with 0 as the value.
        AddButton(row, "PickClear", _text.Get("ui.talents.bar_clear"),
            () => Choose(AbilityKind.Empty, 0), "SecondaryButton");
        return row;
    }

    private void SlotPressed(int slot)
    {
        // Pressing the open slot again closes its picker; pressing another slot moves the picker
        // there.
        _choosing = _choosing == slot ? -1 : slot;
        // Rebuilds with the same model and rejection, so only the picker changes.
        Show(_model, _reject);
        if (_choosing >= 0)
        {
            // No button is named "Picks", so this falls back to the first button in that row. Its
            // deferred grab is queued after Show's own focus restore, so it wins.
            FocusNamed("Picks");
        }
    }

    /// <summary>Closes the picker and asks for the binding.</summary>
    private void Choose(AbilityKind kind, uint value)
    {
        // The slot is read before _choosing is reset so Bind and the refocus still know it.
        int slot = _choosing;
        _choosing = -1;
        Bind?.Invoke(slot, kind, value);
        Show(_model, _reject);
        // Slot 2 is focused as "Slot3", since names count from 1.
        FocusNamed("Slot" + N(slot + 1));
    }

    /// <summary>Right-clicking a learned node takes it and its points back.</summary>
    private void Unlearn(TalentNodeView n)
    {
        // Unlearned nodes raise nothing.
        if (n.Learned)
        {
            Refund?.Invoke(n.Node);
        }
    }


    public override void _Input(InputEvent @event)
    {
        // Only joypad button presses count, and only while the window is visible.
        if (!IsVisibleInTree() || @event is not InputEventJoypadButton jb || !jb.Pressed)
        {
            return;
        }

        Control? focus = GetViewport()?.GuiGetFocusOwner();
        // Skipped unless focus sits inside this window.
        if (focus == null || !IsAncestorOf(focus))
        {
            return;
        }

        switch (jb.ButtonIndex)
        {
            case JoyButton.B:
                // B closes an open picker and returns focus to its slot; with no picker, the event
                // is left unhandled.
                if (_choosing >= 0)
                {
                    int slot = _choosing;
                    _choosing = -1;
                    Show(_model, _reject);
                    FocusNamed("Slot" + N(slot + 1));
                    break;
                }
                return;

            case JoyButton.Y:
                // Y acts only while a node tile has focus.
                if (!focus.Name.ToString().StartsWith("Node", StringComparison.Ordinal))
                {
                    return;
                }

                // The tile's FocusEntered has already set _detailNode, so this is the focused
                // node.
                TalentNodeView? n = _model.Node(_detailNode);
                if (n == null)
                {
                    break;
                }

                Unlearn(n.Value);
                break;

            // The shoulders cycle through the trees with wraparound, and only when there are two
            // or more.
            case JoyButton.LeftShoulder or JoyButton.RightShoulder:
                if (_model.Tabs.Count <= 1)
                {
                    return;
                }

                int step = jb.ButtonIndex == JoyButton.LeftShoulder ? -1 : 1;
                // Adding Count before the modulo keeps the index non-negative. With 3 tabs on tree
                // 0, the left shoulder gives (0 - 1 + 3) % 3 = 2.
                TreeChanged?.Invoke((_model.Tree + step + _model.Tabs.Count) % _model.Tabs.Count);
                break;

            default:
                return;
        }

        // Marks the press as handled for every case that breaks out of the switch.
        GetViewport().SetInputAsHandled();
    }


    /// <summary>Link the attribute row's enabled buttons left to right.</summary>
    private void LinkRows()
    {
        // Runs deferred, so the window may have left the tree in the meantime.
        if (!IsInsideTree())
        {
            return;
        }

        Button? prev = null;
        foreach (Button b in _buttons)
        {
            // Disabled buttons are left out of the chain, so moving right skips them. If the
            // second attribute's minus is disabled, the first attribute's plus links straight to
            // the second attribute's plus.
            if (b.GetParent()?.Name != "Attributes" || b.Disabled)
            {
                continue;
            }

            if (prev != null)
            {
                // Each path is relative to the button that holds it.
                prev.FocusNeighborRight = prev.GetPathTo(b);
                b.FocusNeighborLeft = b.GetPathTo(prev);
            }

            prev = b;
        }
    }

    private void FocusNamed(string name)
    {
        // Tries the button's own name first, then the first button whose parent has that name.
        Button? b = _buttons.Find(x => x.Name == name)
            ?? _buttons.Find(x => x.GetParent()?.Name == name);
        b?.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>The first tree tab, or else the first button.</summary>
    private void FocusFirst()
    {
        // Tree tabs are found by name, not by their place in the list.
        Button? first = _buttons.Find(b => b.Name.ToString().StartsWith("Tree", StringComparison.Ordinal))
            ?? (_buttons.Count > 0 ? _buttons[0] : null);
        first?.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>A one-line summary of the window's state.</summary>
    public string StateText()
    {
        // Talent bindings read as T plus the value, rune sockets as R plus the socket, and
        // anything else as "-".
        string Binding(AbilityBinding b) => b.Kind switch
        {
            AbilityKind.Talent => "T" + b.Value.ToString(CultureInfo.InvariantCulture),
            AbilityKind.RuneSocket => "R" + b.Value.ToString(CultureInfo.InvariantCulture),
            _ => "-",
        };

        List<string> bar = [];
        // One entry for each slot of the worn slot's bar.
        foreach (AbilityBinding slot in _model.Slot.Bar)
        {
            bar.Add(Binding(slot));
        }

        Button? focus = GetViewport()?.GuiGetFocusOwner() as Button;
        // Only this window's own buttons are reported as focused.
        string name = focus != null && _buttons.Contains(focus) ? (string)focus.Name : "-";
        string detail = _model.Node(_detailNode)?.Id ?? "-";
        // The rejection is reduced to "1" when present and "-" otherwise.
        return $"build={(_model.ActiveBuild == 0 ? "A" : "B")} tree={_model.Tree} level={_model.Level} attr={_model.AttributesLeft} "
            + $"talents={_model.TalentsLeft} spent={_model.Slot.Spent} choose={(_choosing < 0 ? "-" : N(_choosing + 1))} bar={string.Join(",", bar)} "
            + $"detail={detail} focus={name} reject={(_reject.Length > 0 ? "1" : "-")}";
    }

    /// <summary>A number in the invariant culture.</summary>
    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>The glyph of a tree, by the part of its id after the colon.</summary>
    private static SkinGlyph TreeGlyph(string tree) => tree[(tree.IndexOf(':') + 1)..] switch
    {
        "ember" => SkinGlyph.Flame,
        "frost" => SkinGlyph.Snow,
        "hearth" => SkinGlyph.Hearth,
        "steel" => SkinGlyph.Blade,
        "storm" => SkinGlyph.Bolt,
        _ => SkinGlyph.Star,
    };

    /// <summary>
    /// Tiers 1 to 6 become numerals and anything else is written as invariant digits.
    /// </summary>
    private static string Roman(int n) => n switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        4 => "IV",
        5 => "V",
        6 => "VI",
        _ => N(n),
    };

    /// <summary>The gamepad chord that readies each bar slot.</summary>
    private static string PadChord(int slot) => "RT + " + slot switch
    {
        0 => "X",
        1 => "Y",
        2 => "A",
        _ => "B",
    };

    /// <summary>A vertically centred label with a theme variation.</summary>
    private static Label Text(string name, string text, string variation)
    {
        Label l = new() { Name = name, Text = text, VerticalAlignment = VerticalAlignment.Center };
        // An empty variation leaves the label on the default Label theme.
        l.ThemeTypeVariation = variation;
        return l;
    }

    /// <summary>Gives a chosen button the pressed look, kept through theme changes.</summary>
    private static void Selected(Button b, bool on)
    {
        // There is nothing to undo, since every button is new on each rebuild.
        if (!on)
        {
            return;
        }

        OnTheme(b, () =>
        {
            // Copies ListChoice's pressed box into normal, hover and pressed so the button keeps
            // that look in every state.
            StyleBox box = b.GetThemeStylebox("pressed", "ListChoice");
            b.AddThemeStyleboxOverride("normal", box);
            b.AddThemeStyleboxOverride("hover", box);
            b.AddThemeStyleboxOverride("pressed", box);
            b.AddThemeStyleboxOverride("focus", b.GetThemeStylebox("focus", "ListChoice"));
        });
    }

    /// <summary>Re-applies when the theme is rebuilt, not only when this control reaches the tree.</summary>
    private static void OnTheme(Control c, Action apply)
    {
        // Adding theme overrides inside apply raises ThemeChanged again on the same control; this
        // flag stops that from re-entering.
        bool busy = false;
        c.ThemeChanged += () =>
        {
            // Controls outside the tree are skipped; they are applied when their theme changes
            // after entering it.
            if (busy || !c.IsInsideTree())
            {
                return;
            }

            busy = true;
            apply();
            busy = false;
        };
    }

    /// <summary>Add one button to a box and keep it for focus.</summary>
    private Button AddButton(Container box, string name, string text, Action pressed, string variation)
    {
        // Every button made here is left-aligned and focusable.
        Button b = new() { Name = name, Text = text, Alignment = HorizontalAlignment.Left };
        b.ThemeTypeVariation = variation;
        b.FocusMode = FocusModeEnum.All;
        b.Pressed += pressed;
        box.AddChild(b);
        // Listed so focus restore and navigation can find it.
        _buttons.Add(b);
        return b;
    }

    /// <summary>The detail of a node and the reason it cannot be had, if it cannot.</summary>
    private void ShowDetail(TalentNodeView? n)
    {
        // Skips the work when the detail box has been freed.
        if (!GodotObject.IsInstanceValid(_detail))
        {
            return;
        }

        foreach (Node child in _detail.GetChildren())
        {
            _detail.RemoveChild(child);
            child.QueueFree();
        }

        // A null node leaves the detail empty and keeps the old _detailNode.
        if (n == null)
        {
            return;
        }

        TalentNodeView view = n.Value;
        // Remembered so the next rebuild and the gamepad Y button use this node.
        _detailNode = view.Node;
        TalentTierView? tier = TierOf(view.Tier);
        Line("Name", _text.Get(TalentText.NameKey(view.Id)), "SectionHead");
        // A shut tier names its level, plus its points when they are above zero; an open tier, or
        // a tier not found, shows rank of ranks.
        Line("State", tier is { Open: false }
            ? (tier.Points > 0
                ? _text.Get("ui.talents.opens_at_points", N(tier.Level), N(tier.Points))
                : _text.Get("ui.talents.opens_at", N(tier.Level)))
            : _text.Get("ui.talents.rank_long", N(view.Rank), N(view.Ranks)), "Heading");
        Line("Desc", _text.Get(TalentText.DescKey(view.Id)), "");
        // An any-weapon node says so; otherwise the shown tree's NeedsKey text appears when it has
        // one.
        if (view.AnyWeapon)
        {
            Line("CastWeapon", _text.Get("ui.talents.any_weapon"), "");
        }
        else if (_model.Tabs[_model.Tree].NeedsKey is { } kind)
        {
            Line("CastWeapon", _text.Get(kind), "");
        }

        // The not-yet line appears for active nodes that cannot be cast.
        if (view.Active && !view.Castable)
        {
            Line("NotYet", _text.Get("ui.talents.not_yet"), "");
        }

        // The gap expands to push the hints and the rejection to the bottom of the panel.
        _detail.AddChild(new Control { Name = "Gap", SizeFlagsVertical = SizeFlags.ExpandFill });
        // Hint wording follows the last device used at the moment this detail is drawn.
        bool pad = ActiveInputTracker.Last == InputDevice.Gamepad;
        // The learn hint appears only when the tier is open, ranks remain, and points are left.
        if (tier is { Open: true } && view.Rank < view.Ranks && _model.TalentsLeft > 0)
        {
            Line("HintLearn", _text.Get(pad ? "ui.talents.hint_learn_pad" : "ui.talents.hint_learn"), "");
        }

        if (view.Learned)
        {
            // The unlearn hint includes the refund fee formatted as coins.
            Line("HintUnlearn", _text.Get(pad
                ? "ui.talents.hint_unlearn_pad"
                : "ui.talents.hint_unlearn", Calrivan.Client.Ui.Vendor.Model.CoinText.Format(_model.RefundFee)), "");
        }

        // The rejection shows under every node's detail until a Show brings an empty one.
        if (_reject.Length > 0)
        {
            Line("Reject", _reject, "Heading");
        }
    }

    /// <summary>One wrapped line.</summary>
    private void Line(string name, string text, string variation) => _detail.AddChild(new Label
    {
        Name = name,
        Text = text,
        ThemeTypeVariation = variation,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        CustomMinimumSize = new Vector2(DetailWidth - 28, 0),
    });

    /// <summary>The tier of a node, or none.</summary>
    private TalentTierView? TierOf(int tier)
    {
        // A linear search by tier number; null when no tier matches.
        foreach (TalentTierView t in _model.Tiers)
        {
            if (t.Tier == tier)
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>The first node, to read while nothing is focused.</summary>
    private static TalentNodeView? FirstNode(TalentsModel m)
    {
        // Returns the first node of the first tier that has any, or null when every tier is empty.
        foreach (TalentTierView t in m.Tiers)
        {
            if (t.Nodes.Count > 0)
            {
                return t.Nodes[0];
            }
        }

        return null;
    }
}
