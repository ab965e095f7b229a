/*
 * Builds a dungeon entry window that shows a model's dungeon info, tier choices, party members and
 * rules, and passes the player's button presses on to that model. The constructor lays out a fixed
 * column of labels and containers once and subscribes Sync to the model's Changed event. Each
 * later refresh rewrites text, visibility and enabled state from the model. Tier buttons survive
 * refreshes while the same set of tiers arrives, but member rows are rebuilt every time. In well
 * mode the tier row is hidden, and a kit picker and a toss button appear in its place; closing the
 * window unsubscribes from the model and clears its info.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Descent;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Entry;

public partial class EntryScreen : WindowContent
{
    private readonly EntryModel _model;
    private readonly ILocalizer _text;
    private readonly Label _name = new() { Name = "Dungeon", ThemeTypeVariation = "Heading" };
    private readonly Label _line = Wrapped("Line", "LabelMuted");
    private readonly HBoxContainer _tiers = new() { Name = "Tiers" };
    private readonly Label _facts = Wrapped("Facts", "");
    private readonly VBoxContainer _members = new() { Name = "Members" };
    private readonly Label _rules = Wrapped("Rules", "LabelMuted");
    private readonly Label _note = Wrapped("Note", "LabelMuted");
    /// <summary>
    /// Holds the localized reject reason; Sync hides it whenever the model's reject key is empty.
    /// </summary>
    private readonly Label _reject = Wrapped("Reject", "");

    public EntryScreen(EntryModel model, ILocalizer text)
    {
        _model = model;
        _text = text;
        Name = "EntryScreen";
        WindowTag = "entry";
        Dockable = false;
        CanPin = false;

        // The 360 minimum width matches the one Wrapped gives each wrapping label, so text wraps
        // at the column's width.
        var column = new VBoxContainer { Name = "Column", CustomMinimumSize = new Vector2(360, 0) };
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);
        column.AddChild(_name);
        column.AddChild(_line);
        _tiers.AddThemeConstantOverride("separation", 8);
        column.AddChild(_tiers);
        column.AddChild(_facts);
        _members.AddThemeConstantOverride("separation", 4);
        column.AddChild(_members);
        column.AddChild(_rules);
        column.AddChild(_reject);
        column.AddChild(_note);

        var buttons = new HBoxContainer { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 8);
        column.AddChild(buttons);
        CloseButton = new Button
        {
            Name = "Close",
            Text = text.Get("ui.entry.close"),
            ThemeTypeVariation = "SecondaryButton",
        };
        StartButton = new Button { Name = "Start", Text = text.Get("ui.entry.start") };
        // With no frame attached, the press does nothing.
        CloseButton.Pressed += () => Frame?.Close();
        // Bound straight to the model; Sync sets StartButton.Disabled from CanStart, and that is
        // the only gate before Start runs.
        StartButton.Pressed += model.Start;

        TossButton = new Button
        {
            Name = "Toss",
            Text = text.Get("ui.entry.toss"),
            ThemeTypeVariation = "SecondaryButton",
            Visible = false,
        };
        // The toss press only raises Tossed; this screen calls nothing on the model for it.
        TossButton.Pressed += () => Tossed?.Invoke();

        buttons.AddChild(CloseButton);
        buttons.AddChild(TossButton);
        buttons.AddChild(StartButton);

        // Starts hidden; Sync shows it only when the model reports well mode.
        Kit = new KitPicker(text, model.Kit) { Visible = false };
        Kit.Picked += model.PickKit;
        column.AddChild(Kit);
        // Kit is the last child after AddChild, so the index count minus two moves it ahead of the
        // button row. With ten children (name, line, tiers, facts, members, rules, reject, note,
        // buttons, Kit), Kit moves to index 8, between the note and the buttons.
        column.MoveChild(Kit, column.GetChildCount() - 1 - 1);

        // Subscribing before the first Sync lets later model changes redraw the screen, and the
        // direct call fills it now if Info is already present.
        model.Changed += Sync;
        Sync();
        // The window's minimum size tracks the column, so labels that grow or shrink resize the
        // window.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    /// <summary>Sized to its content.</summary>
    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

    public Button StartButton { get; }

    public Button TossButton { get; }

    /// <summary>The chest well's toss request.</summary>
    public event Action? Tossed;

    public KitPicker Kit { get; }

    public Button CloseButton { get; }

    public override string Title => _text.Get(_model.IsWell ? "ui.entry.well_title" : "ui.entry.title");

    public override void OnShown()
    {
        base.OnShown();
        // `OnShown` runs inside the frame's own `show`; a focus grabbed here is dropped, so it
        // is deferred.
        (StartButton.Disabled ? CloseButton : StartButton).CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void OnClosed()
    {
        // Unsubscribing first means any Changed raised afterwards, including one from ClearInfo,
        // no longer reaches this closed screen.
        _model.Changed -= Sync;
        _model.ClearInfo();
        base.OnClosed();
    }

    /// <summary>The screen's state as text.</summary>
    public string StateText() =>
        $"{_model.StateText()} line='{_reject.Text}' note='{_note.Text}'" +
        (Kit.Visible ? " " + Kit.StateText() : "");

    private void Sync()
    {
        // Invariant culture keeps the digits independent of the player's locale settings.
        string Num(int n) => n.ToString(CultureInfo.InvariantCulture);

        var info = _model.Info;
        // With no info yet, every label keeps its earlier text.
        if (info == null)
        {
            return;
        }
        // An empty id falls back to "unknown", so the lookups become keys such as
        // dungeon.unknown.name.
        var id = info.DungeonId.Length > 0 ? info.DungeonId : "unknown";
        _name.Text = _text.Get($"dungeon.{id}.name");
        _line.Text = _text.Get($"dungeon.{id}.line");

        var well = _model.IsWell;
        // Tiers are still synced in well mode, even though the row is hidden.
        SyncTiers(info);
        _tiers.Visible = !well;
        Kit.Visible = well;
        TossButton.Visible = well;

        var tier = _model.SelectedTier;
        var lines = new List<string>
        {
            _text.Get("ui.entry.party_size", Num(info.PartySize), Num(info.PartyCap)),
        };
        // Example: with LevelLow 10, LevelHigh 14, LevelOffset 3 and FirstFloorOnly false, the
        // lines are party size, level 10 to 14, the hard line with 3, sync to 14, then the
        // dungeon's inside text. FirstFloorOnly wins over any offset.
        if (tier != null && !well)
        {
            lines.Add(_text.Get("ui.entry.level", Num(tier.LevelLow), Num(tier.LevelHigh)));
            // "Easier" lands on the first floor; a "hard" tier pushes up by its own offset.
            if (tier.FirstFloorOnly)
            {
                lines.Add(_text.Get("ui.entry.tier_first_floor_line"));
            }
            else if (tier.LevelOffset > 0)
            {
                lines.Add(_text.Get("ui.entry.tier_hard_line", Num(tier.LevelOffset)));
            }
            lines.Add(_text.Get("ui.entry.sync", Num(tier.LevelHigh)));
        }
        lines.Add(_text.Get($"dungeon.{id}.inside"));
        _facts.Text = string.Join("\n", lines);

        // Removing each row before queueing it for freeing takes it out of the container at once,
        // so the new rows, named from member names, do not sit beside old ones waiting to be
        // freed.
        foreach (var child in _members.GetChildren())
        {
            _members.RemoveChild(child);
            child.QueueFree();
        }
        foreach (var member in info.Members)
        {
            _members.AddChild(MemberRow(member));
        }

        _rules.Text = well
            ? _text.Get("ui.entry.well_rule")
            : string.Join("\n", new[]
            {
                _text.Get("ui.entry.rule_lockout"),
                _text.Get("ui.entry.rule_range"),
                _text.Get("ui.entry.rule_cap"),
            });
        _reject.Text = _model.RejectKey.Length > 0 ? _text.Get(_model.RejectKey) : "";
        _reject.Visible = _reject.Text.Length > 0;
        StartButton.Disabled = !_model.CanStart;
        // The leader-only note takes precedence; check_running shows only for a leader, and
        // otherwise the note is empty and hidden.
        _note.Text = !_model.SelfIsLeader
            ? _text.Get("ui.entry.leader_only")
            : _model.CheckRunning ? _text.Get("ui.entry.check_running") : "";
        _note.Visible = _note.Text.Length > 0;
        // A disabled button cannot hold focus; do not sit on a dead one.
        if (StartButton.Disabled && StartButton.HasFocus())
        {
            CloseButton.GrabFocus();
        }
    }

    /// <summary>
    /// The tier buttons are rebuilt only when the set of tiers changes; otherwise only the
    /// selection and the enabled state re-sync.
    /// </summary>
    private void SyncTiers(EntryInfoView info)
    {
        // A rebuild happens when the count differs or a tier's button name is missing. SameTiers
        // checks only names, so a changed NameKey on an existing tier keeps the old caption.
        if (_tiers.GetChildCount() != info.Tiers.Count || !SameTiers(info))
        {
            foreach (var child in _tiers.GetChildren())
            {
                _tiers.RemoveChild(child);
                child.QueueFree();
            }
            foreach (var entry in info.Tiers)
            {
                // Copying the tier into a local gives each button's lambda its own tier value.
                var code = entry.Tier;
                var button = new Button
                {
                    Name = TierName(code),
                    Text = _text.Get(entry.NameKey),
                    ToggleMode = true,
                };
                button.Pressed += () => _model.PickTier(code);
                _tiers.AddChild(button);
            }
        }
        foreach (var entry in info.Tiers)
        {
            // The lookup depends on the buttons having been named with TierName when they were
            // built.
            var button = _tiers.GetNode<Button>(TierName(entry.Tier));
            // Setting the toggle state without signals keeps the re-sync from calling PickTier
            // again.
            button.SetPressedNoSignal(entry.Tier == _model.Tier);
            button.Disabled = !_model.CanPickTier;
        }
    }

    private bool SameTiers(EntryInfoView info)
    {
        foreach (var entry in info.Tiers)
        {
            if (!_tiers.HasNode(TierName(entry.Tier)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A tier of 2 gives the node name "Tier_2".
    /// </summary>
    private static string TierName(byte tier) =>
        "Tier_" + tier.ToString(CultureInfo.InvariantCulture);

    private Control MemberRow(EntryMemberView member)
    {
        var row = new HBoxContainer { Name = "Member_" + member.Name };
        row.AddThemeConstantOverride("separation", 8);
        // The leader's name goes through a localized pattern, while other members show their raw
        // name.
        var name = member.Leader ? _text.Get("ui.entry.leader_name", member.Name) : member.Name;
        row.AddChild(new Label { Text = name, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        if (member.LockedOut)
        {
            // The looted-chest chip appears only for locked-out members, and every row ends with a
            // range chip.
            row.AddChild(Chip("Chest", "ui.entry.chest_looted", "ink-muted"));
        }
        row.AddChild(member.InRange
            ? Chip("Range", "ui.entry.in_range", "good")
            : Chip("Range", "ui.entry.too_far", "bad"));
        return row;
    }

    /// <summary>A small status word, its colour read from the themed tokens.</summary>
    private Label Chip(string name, string key, string token)
    {
        var label = new Label { Name = name, Text = _text.Get(key) };
        // A token such as "ink-muted" becomes "ink_muted" and is looked up as a colour of the
        // "Tokens" theme type; when no such colour exists, the label keeps its default font
        // colour.
        var variable = token.Replace('-', '_');
        if (HasThemeColor(variable, "Tokens"))
        {
            label.AddThemeColorOverride("font_color", GetThemeColor(variable, "Tokens"));
        }
        return label;
    }

    /// <summary>
    /// Wrapping labels share a 360 minimum width with the column; an empty variation string is
    /// passed through as the label's ThemeTypeVariation.
    /// </summary>
    private static Label Wrapped(string name, string variation) => new()
    {
        Name = name,
        ThemeTypeVariation = variation,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        CustomMinimumSize = new Vector2(360, 0),
    };
}
