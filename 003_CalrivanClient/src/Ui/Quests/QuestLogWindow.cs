using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Quests.Model;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Reactive;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.UiShell.Windows;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Quests;

/// <summary>
/// The quest log window: a tabbed list/detail window. The left column is the open/done tab strip
/// over the virtualized quest rows; the right holds the cream record page (<c>ReadoutWell</c>).
/// It is content: the window shell gives it a frame like any window and opens it on demand.
///
/// Layout: a column with the tab strip (open/done plates, each carrying its count) over the
/// list/detail body. Rows read the title and the step (or "done" under Done). The record page
/// shows the title, From… (omitted when unknown), Now (latest step), Where was (omitted when it
/// is empty or the last thing that happened), Area (omitted when unknown), Reward with per-item
/// icons, the Ways and Happened sections, and an Actions row: Track/Untrack + Map + Abandon
/// (two-step: press again to confirm). Completed quests show no Actions row at all.
/// </summary>
public partial class QuestLogWindow : WindowContent
{
    /// <summary>The left column's width.</summary>
    public const int ListWidth = 230;
    /// <summary>The right detail pane's width.</summary>
    public const int DetailWidth = 380;

    /// <summary>The fixed height of every quest row: one line of title, one of status.</summary>
    private const float RowHeight = 52.0f;
    /// <summary>
    /// Seven rows of 52 give a 364-pixel list.
    /// </summary>
    private const int VisibleRows = 7;
    /// <summary>Square pixels for each completion reward's item icon.</summary>
    private const float RewardIconSize = 40.0f;
    /// <summary>The reward line's text column width: the words word-wrap inside this, and the
    /// per-item icons sit beside it.</summary>
    private const float RewardTextWidth = 160.0f;
    /// <summary>The localizer every visible text comes from.</summary>
    private readonly ILocalizer _text;
    /// <summary>The list/detail body: the virtualized rows on the left, the detail side on the right.</summary>
    private readonly ListDetail _body = new ListDetail(ListWidth, RowHeight, VisibleRows, DetailWidth, 1, 4, 3);
    /// <summary>The quest rows, keyed by <c>QuestEntry.Id</c>.</summary>
    private readonly KeyedRows<QuestEntry, Button> _rows;

    /// <summary>The cream record page on the body's side; hidden while no quest is picked.</summary>
    private readonly PanelContainer _well = new PanelContainer { Name = "Well", ThemeTypeVariation = "ReadoutWell" };

    /// <summary>The container for the detail stack (title, from, rule, now, where, area, reward, ways, happened,
    /// actions). Filled when a quest is picked.</summary>
    private readonly VBoxContainer _detail = new VBoxContainer { Name = "Detail" };

    /// <summary>Open / Done tab plates; their texts and pressed states are set by <see cref="Sync"/>.</summary>
    private readonly Button _tabOpen;
    private readonly Button _tabDone;

    /// <summary>The record page's named controls, built once with <see cref="_detail"/> and filled by <see cref="Sync"/>.</summary>
    private readonly Detail _d;

    /// <summary>Every entry the log may show — open and done — as passed to <see cref="Show"/>;
    /// <see cref="_doneTab"/> narrows the view.</summary>
    private IReadOnlyList<QuestEntry> _entries = System.Array.Empty<QuestEntry>();

    /// <summary>Whether a quest is tracked, by hash; assigned in <see cref="Show"/>.</summary>
    private System.Func<uint, bool> _tracked = _ => false;

    /// <summary>Which tab is showing: false → the open quests, true → the done ones.</summary>
    private bool _doneTab;

    /// <summary>The picked quest's hash (0 → none: <see cref="Sync"/> picks the shown tab's first when the
    /// current pick is not shown).</summary>
    private uint _picked;

    /// <summary>The quest the player just pressed Abandon on — the second press drops it. Reset when the
    /// pick moves to another quest.</summary>
    private uint _abandonArmed;

    /// <summary>The player's press on the track toggle: the hash and whether the press
    /// tracks it (false = stop tracking).</summary>
    public event System.Action<uint, bool> TrackPressed;

    /// <summary>The player asked to focus the picked quest on the world map.</summary>
    public event System.Action<uint> MapPressed;

    /// <summary>The player asked to abandon the picked quest — confirmed by a second press.</summary>
    public event System.Action<uint> AbandonPressed;

    /// <summary>
    /// The window is sized to its content; only the default vertical position differs from the base
    /// settings.
    /// </summary>
    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings) with { DefaultPositionY = 0.45f };
    /// <summary>Localized title text.</summary>
    public override string Title => _text.Get("ui.quests.title");

    /// <summary>The whole focusable surface, in traversal order.</summary>
    public IReadOnlyList<Button> Buttons => AllButtons();

    /// <summary>The picked quest's hash (0 → none).</summary>
    public uint Picked => _picked;

    /// <summary>Build the window once, in code.</summary>
    public QuestLogWindow(ILocalizer text)
    {
        _text = text;
        Name = "QuestLogWindow";
        WindowTag = "quests";
        Dockable = false;
        CanPin = false;
        // The column: the tab strip over the list/detail body.
        var column = new VBoxContainer { Name = "Column" };
        column.AddThemeConstantOverride("separation", Spacing.Default(2));
        AddChild(column);
        // The open/done tab strip: toggle plates, named per tab.
        var tabs = new HBoxContainer { Name = "Tabs" };
        tabs.AddThemeConstantOverride("separation", Spacing.Default(2));
        _tabOpen = NewButton(tabs, "TabOpen", () => Tab(false));
        _tabDone = NewButton(tabs, "TabDone", () => Tab(true));
        foreach (var tab in new[] { _tabOpen, _tabDone })
        {
            tab.ToggleMode = true;
            ChosenPlate.Apply(tab);
        }

        column.AddChild(tabs);
        column.AddChild(_body);
        _rows = new KeyedRows<QuestEntry, Button>(_body.Rows, e => e.Id, NewRow, FillRow);

        _detail.AddThemeConstantOverride("separation", Spacing.Default(2));
        // The record page: the cream recess (ReadoutWell) on the body's side.
        _well.AddChild(_detail);
        _body.Side.AddChild(_well);
        // BuildDetail fills _detail, so it must run after _detail is in the well, and before Sync,
        // which reads _d.
        _d = BuildDetail();
        // Follow the column's minimum size as it reflows.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        // A reflow, such as a longer tab text or more rows, re-copies the column's minimum onto
        // the window.
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
        // The first Sync fills the tab texts with zero counts and hides the record page until Show
        // brings entries.
        Sync();
    }

    /// <summary>The whole log's snapshot: every entry and whether a quest is tracked.</summary>
    public void Show(IReadOnlyList<QuestEntry> entries, System.Func<uint, bool> tracked)
    {
        _entries = entries;
        _tracked = tracked;
        Sync();
        // The focus checks below run only once the window has a frame.
        if (Frame == null)
        {
            return;
        }

        // Keep a focus that is still on one of this window's buttons; otherwise move it to the list.
        if (GetViewport()?.GuiGetFocusOwner() is not Button p || !AllButtons().Contains(p))
        {
            FocusFirst();
        }
    }

    /// <summary>Focus starts in the list.</summary>
    public override void OnShown()
    {
        base.OnShown();
        FocusFirst();
    }

    /// <summary>The whole focusable surface, in traversal order: both tabs, the rows, then (when open) track/map/abandon.</summary>
    private List<Button> AllButtons()
    {
        // Focus order is the tabs, then the rows in shown order, then the actions only while
        // visible.
        var list = new List<Button> { _tabOpen, _tabDone };
        list.AddRange(_rows.Rows);
        if (_d.Actions.Visible)
        {
            list.AddRange([_d.Track, _d.Map, _d.Abandon]);
        }

        return list;
    }

    /// <summary>The shown tab's entries, in log order: open quests, or — Done tab — finished ones.</summary>
    private List<QuestEntry> Shown() => [.. _entries.Where(e => e.Done == _doneTab)];

    /// <summary>Re-read the tab counts, every row and the detail pane off the current state. The pick falls back to
    /// the shown tab's first entry when it is no longer shown; an empty tab shows the body's empty text and hides
    /// the record page.</summary>
    private void Sync()
    {
        // The counts cover every entry, not just the shown tab, so both plates always carry their
        // own totals.
        var open = 0;
        var done = 0;
        foreach (var e in _entries)
        {
            if (e.Done)
            {
                done++;
            }
            else
            {
                open++;
            }
        }

        _tabOpen.Text = _text.Get("ui.quests.tab_open", open);
        _tabDone.Text = _text.Get("ui.quests.tab_done", done);
        // The NoSignal setters keep these writes from raising the tabs' press handlers, which
        // would call Tab and Sync again.
        _tabOpen.SetPressedNoSignal(!_doneTab);
        _tabDone.SetPressedNoSignal(_doneTab);
        var shown = Shown();
        // If the pick is not on the shown tab, it falls back to the tab's first entry. On an empty
        // tab it becomes 0, so nothing is picked and the record page hides.
        if (shown.Find(e => e.Hash == _picked) == null)
        {
            _picked = shown.Count > 0 ? shown[0].Hash : 0u;
        }

        _rows.Show(shown);
        // Each tab has its own empty text. The count given here decides whether it shows.
        _body.SetEmpty(shown.Count, _text.Get(_doneTab ? "ui.quests.none_done" : "ui.quests.none_open"));
        var e2 = shown.Find(e => e.Hash == _picked);
        // The record page shows only while a shown quest is picked.
        _well.Visible = e2 != null;
        if (e2 != null)
        {
            FillDetail(e2);
        }
        else
        {
            // Hiding the actions when nothing is picked keeps Track, Map and Abandon out of
            // AllButtons, and stops LinkFocus pointing the rows at a hidden Track.
            _d.Actions.Visible = false;
        }

        // The row index comes from the position in shown, so this must run after
        // _rows.Show(shown), which leaves the rows in that same order. The picked row becomes the
        // focus target for the actions and for Track's left neighbor.
        LinkFocus(e2 == null ? null : _rows.Rows[shown.IndexOf(e2)]);
    }

    /// <summary>A row: one toggle plate button the size of the row, picking its quest when pressed. Named by the
    /// quest's id, so it can be located by that stable name rather than by row index.</summary>
    private Button NewRow(QuestEntry e)
    {
        // The hash is captured when the row is built, so the press picks that quest. Rows are
        // reused by Id, so this holds only while an Id keeps its hash.
        uint hash = e.Hash;
        var b = new Button
        {
            Name = "Quest" + e.Id.Replace(':', '_'),
            Alignment = HorizontalAlignment.Left,
            FocusMode = Control.FocusModeEnum.All,
            CustomMinimumSize = new Vector2(ListWidth, RowHeight),
            ToggleMode = true,
        };
        ChosenPlate.Apply(b);
        b.Pressed += () => Pick(hash);
        return b;
    }

    /// <summary>Fill a row off its entry: the quest's title over its status, the pressed state and the stage badge.</summary>
    private void FillRow(Button b, QuestEntry e)
    {
        // Open rows read the step and whether the quest is tracked; done rows just read done.
        var stage = e.Done ? _text.Get("ui.quests.done") : _text.Get("ui.quests.step_of", e.Step + 1, e.Steps) + (_tracked(e.Hash) ? " · " + _text.Get("ui.quests.tracked") : "");
        b.Text = e.Title + "\n" + stage;
        // Set without a signal, so refilling a row never counts as a press and never reaches Pick.
        b.SetPressedNoSignal(e.Hash == _picked);
        // Done quests get the star and tracked open quests the pin. All others get the quest mark.
        UiSkin.Badge(b, e.Done ? SkinGlyph.Star : _tracked(e.Hash) ? SkinGlyph.Pin : SkinGlyph.Quest, 26);
    }

    /// <summary>Wire the detail pane's focus: every row's right edge to the track button (only while the actions
    /// are shown), every action's top and the track button's left to the picked row (only while there is one),
    /// and both tabs' bottom to the first row.</summary>
    private void LinkFocus(Button picked)
    {
        var none = new NodePath();
        var open = _d.Actions.Visible;
        foreach (var row in _rows.Rows)
        {
            // An empty NodePath clears the neighbor, so Godot falls back to its own focus search.
            row.FocusNeighborRight = open ? row.GetPathTo(_d.Track) : none;
        }

        foreach (var action in new[] { _d.Track, _d.Map, _d.Abandon })
        {
            action.FocusNeighborTop = picked != null ? action.GetPathTo(picked) : none;
        }

        // Left from Track goes back to the picked row.
        _d.Track.FocusNeighborLeft = picked != null ? _d.Track.GetPathTo(picked) : none;
        var first = _rows.Rows.Count > 0 ? _rows.Rows[0] : null;
        foreach (var tab in new[] { _tabOpen, _tabDone })
        {
            tab.FocusNeighborBottom = first != null ? tab.GetPathTo(first) : none;
        }
    }

    private Detail BuildDetail()
    {
        var title = Text("QuestTitle");
        title.ThemeTypeVariation = "PageTitle";
        // A page title is the record's own head line.
        _detail.AddChild(title);
        // Who gave the quest.
        var from = Add(Text("From"));
        var rule = Add(new Divider { Name = "Rule" });
        var nowHead = Add(Text("NowHead", true));
        var now = Add(Text("Now"));
        now.ThemeTypeVariation = "Heading";
        // Where the current way began — the step reads where you stand; this is where you set off.
        var whereHead = Add(Text("WhereWasHead", true));
        var where = Add(Text("WhereWas"));
        // The area the quest belongs to.
        var area = Add(Text("Area"));
        // Reward: a text label and the per-item icon row, side by side in one line.
        var rewardLine = Add(new HBoxContainer { Name = "RewardLine" });
        rewardLine.AddThemeConstantOverride("separation", Spacing.Default(2));
        // The reward label goes into the reward line, not the detail stack, so it skips Add.
        var reward = Text("Reward");
        // The text column takes the free width, but never less than RewardTextWidth. ShrinkCenter
        // keeps it centered beside taller icons.
        reward.SizeFlagsHorizontal = Control.SizeFlags.Fill | Control.SizeFlags.Expand;
        reward.CustomMinimumSize = new Vector2(RewardTextWidth, 0f);
        reward.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        rewardLine.AddChild(reward);
        var rewardItems = new HBoxContainer { Name = "RewardItems" };
        rewardItems.AddThemeConstantOverride("separation", Spacing.Default(2));
        rewardLine.AddChild(rewardItems);
        var waysHead = Add(Text("WaysHead", true));
        var ways = Add(Column("Ways"));
        var happenedHead = Add(Text("HappenedHead", true));
        var happened = Add(Column("HappenedLines"));
        // Track, Map and Abandon in one row at the foot of the page.
        var actions = new HBoxContainer { Name = "Actions" };
        actions.AddThemeConstantOverride("separation", Spacing.Default(2));
        _detail.AddChild(actions);
        // The head texts are set once here; Sync never rewrites them.
        nowHead.Text = _text.Get("ui.quests.now");
        whereHead.Text = _text.Get("ui.quests.where_was");
        waysHead.Text = _text.Get("ui.quests.ways");
        happenedHead.Text = _text.Get("ui.quests.happened");
        // This raises the inverse of the current tracked state, and nothing here changes that
        // state. The label and badge update only when Show passes a new tracked function.
        var track = NewButton(actions, "Track", () => TrackPressed?.Invoke(_picked, !_tracked(_picked)));
        // Map and Abandon are secondary plates beside Track.
        var map = NewButton(actions, "Map", () => MapPressed?.Invoke(_picked));
        map.Text = _text.Get("ui.quests.show_map");
        map.ThemeTypeVariation = "SecondaryButton";
        var abandon = NewButton(actions, "Abandon", PressAbandon);
        abandon.ThemeTypeVariation = "SecondaryButton";
        return new Detail
        {
            Title = title,
            From = from,
            NowHead = nowHead,
            Now = now,
            WhereHead = whereHead,
            Where = where,
            WaysHead = waysHead,
            HappenedHead = happenedHead,
            Area = area,
            Reward = reward,
            RewardItems = rewardItems,
            Actions = actions,
            Track = track,
            Map = map,
            Abandon = abandon,
            // One line per way, keyed by its index; a met way carries a tick.
            Ways = new KeyedRows<(int, QuestWayView), Label>(ways, w => Key(w.Item1), w => Text("Way" + Key(w.Item1)), (l, w) =>
            {
                // A way's objectives share one bullet line, joined by commas.
                l.Text = "• " + string.Join(", ", w.Item2.Objectives) + (w.Item2.Met ? "  ✓" : "");
            }),
            Happened = new KeyedRows<(int, string), Label>(happened, h => Key(h.Item1), h => Text("Happened" + Key(h.Item1)), (l, h) =>
            {
                l.Text = "✓ " + h.Item2;
            }),
            Rewards = new KeyedRows<QuestItemReward, HBoxContainer>(rewardItems, i => i.Item, NewReward, FillReward),
        };
    }

    /// <summary>Fill the detail pane off the picked quest: each readout hides with its own state (an empty text
    /// hides the line and its head), the ways and happened sections hide while empty, and the reward line hides
    /// when it has neither text nor items. Where was is hidden when it is the last thing that happened.</summary>
    private void FillDetail(QuestEntry q)
    {
        _d.Title.Text = q.Title;
        // An empty giver hides the From line.
        Fill(_d.From, q.Giver.Length > 0 ? _text.Get("ui.quests.from", q.Giver) : "");
        Fill(_d.Now, q.Now, _d.NowHead);
        // The same-snap skip: when the last thing that happened is where the way began, Where was adds nothing.
        var atSameSnap = q.Happened.Count > 0 && q.Happened[^1] == q.WhereWas;
        Fill(_d.Where, atSameSnap ? "" : q.WhereWas, _d.WhereHead);
        var waysRows = new List<(int, QuestWayView)>();
        // Ways are keyed by their index, so their lines are reused by position, not by content.
        for (var j = 0; j < q.Ways.Count; j++)
        {
            waysRows.Add((j, q.Ways[j]));
        }

        _d.Ways.Show(waysRows);
        // The ways section's head line rides the same visibility.
        _d.WaysHead.Visible = waysRows.Count > 0;
        var happenedRows = new List<(int, string)>();
        for (var j = 0; j < q.Happened.Count; j++)
        {
            happenedRows.Add((j, q.Happened[j]));
        }

        _d.Happened.Show(happenedRows);
        _d.HappenedHead.Visible = happenedRows.Count > 0;
        Fill(_d.Area, q.Area.Length > 0 ? _text.Get("ui.quests.area", q.Area) : "");
        Fill(_d.Reward, q.Reward.Length > 0 ? _text.Get("ui.quests.reward", q.Reward) : "");
        _d.Rewards.Show(q.RewardItems);
        _d.RewardItems.Visible = q.RewardItems.Count > 0;
        // The reward line is the parent of RewardItems. It hides only when neither the text nor
        // any icon box shows.
        _d.RewardItems.GetParent<Control>().Visible = _d.Reward.Visible || _d.RewardItems.Visible;
        // Completed quests have no forward path.
        _d.Actions.Visible = !q.Done;
        // The actions' texts follow the picked quest's state.
        var tracked = _tracked(q.Hash);
        _d.Track.Text = _text.Get(tracked ? "ui.quests.untrack" : "ui.quests.track");
        // A tracked quest's Track plate drops to the secondary look.
        _d.Track.ThemeTypeVariation = tracked ? "SecondaryButton" : "";
        _d.Abandon.Text = _text.Get(_abandonArmed == q.Hash ? "ui.quests.abandon_sure" : "ui.quests.abandon");
    }

    /// <summary>The label text + whether the line shows (empty → hidden).
    /// <paramref name="head"/> is the line's own section head line (NowHead, WhereWasHead): hidden with
    /// its prose, so an absent read never strands a bare head.</summary>
    private static void Fill(Label label, string text, Label head = null)
    {
        label.Text = text;
        // An empty text hides the line, and its head when one is given.
        label.Visible = text.Length > 0;
        if (head != null)
        {
            head.Visible = label.Visible;
        }
    }

    /// <summary>Abandon the picked quest — the second press of the pair: the first arms it
    /// ("Sure?") and the second raises <see cref="AbandonPressed"/>.</summary>
    private void PressAbandon()
    {
        if (_abandonArmed == _picked)
        {
            // The arm is cleared before the event is raised, so a Show called from a handler
            // already reads the page as disarmed.
            _abandonArmed = 0u;
            AbandonPressed?.Invoke(_picked);
        }
        else
        {
            // This is the first press, or a press after the pick moved. It only arms the quest,
            // and Abandon then reads the confirm text.
            _abandonArmed = _picked;
        }

        // Re-read the pane so Abandon's text follows the arm state.
        Sync();
    }

    /// <summary>Switch tabs (or re-press the current one, which only re-reads). The picked quest resets to the
    /// tab's first row and the arm state clears.</summary>
    private void Tab(bool done)
    {
        // Tabs are in toggle mode, so pressing the current tab flips it off. Sync puts the pressed
        // states back from _doneTab without a signal.
        if (_doneTab == done)
        {
            Sync();
            return;
        }

        _doneTab = done;
        // A tab switch always disarms and resets the pick to the new tab's first entry, or 0 when
        // that tab is empty.
        _abandonArmed = 0u;
        var shown = Shown();
        _picked = shown.Count > 0 ? shown[0].Hash : 0u;
        Sync();
    }

    /// <summary>Choose a quest by hash: the record page and the action buttons follow. Picking another quest clears
    /// abandon's pending confirmation — re-picking the armed one keeps it.</summary>
    private void Pick(uint hash)
    {
        // The arm survives only a re-pick of the same quest. Any other pick drops it, so a confirm
        // can never fire on a quest that was not armed.
        if (_picked != hash)
        {
            _abandonArmed = 0u;
        }

        _picked = hash;
        Sync();
    }

    /// <summary>A reward item's box: the item's square icon (when the atlas has one) and its count label,
    /// side by side.</summary>
    private static HBoxContainer NewReward(QuestItemReward i)
    {
        // Same renaming as the rows: ':' is not allowed in a node name.
        var box = new HBoxContainer { Name = "Reward_" + i.Item.Replace(':', '_') };
        var catalog = ItemCatalog.Shipped;
        // The icon is null when the atlas has none for this item. The box then holds only its
        // count.
        var icon = ItemIconAtlas.Shipped.RectFor(catalog.IconKeyOf(i.Hash), RewardIconSize);
        if (icon != null)
        {
            box.AddChild(icon);
        }

        var count = new Label { Name = "Count", VerticalAlignment = VerticalAlignment.Center };
        box.AddChild(count);
        return box;
    }

    /// <summary>Fill a reward item's box: the box shows only when it holds an icon, and the count shows only
    /// above one.</summary>
    private static void FillReward(HBoxContainer box, QuestItemReward i)
    {
        // The box holds an icon plus Count only when the atlas returned an icon. Two children show
        // the box; Count alone hides it.
        box.Visible = box.GetChildCount() > 1;
        var count = box.GetNode<Label>("Count");
        count.Text = "x" + i.Count.ToString(CultureInfo.InvariantCulture);
        // A single item shows no count. Three items read "x3".
        count.Visible = i.Count > 1;
    }

    /// <summary>An index as an invariant string — the row key the ways and happened lines use.</summary>
    private static string Key(int index) => index.ToString(CultureInfo.InvariantCulture);

    /// <summary>Adds <paramref name="c"/> to <see cref="_detail"/> and returns it.</summary>
    private T Add<T>(T c) where T : Control
    {
        _detail.AddChild(c);
        return c;
    }

    private static VBoxContainer Column(string name)
    {
        var c = new VBoxContainer { Name = name };
        c.AddThemeConstantOverride("separation", Spacing.Default(2));
        return c;
    }

    private static Label Text(string name, bool section = false)
    {
        var l = new Label
        {
            Name = name,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(DetailWidth - Spacing.Default(5), 0f), // Width wall; height grows.
        };
        // A section head over a list wears the section head variation.
        l.ThemeTypeVariation = section ? "SectionHead" : "";
        return l;
    }

    /// <summary>A bare action button: named, left-aligned, keyboard-focusable, with its press handler wired,
    /// added to <paramref name="box"/>.</summary>
    private static Button NewButton(Container box, string name, System.Action pressed)
    {
        var b = new Button { Name = name, Alignment = HorizontalAlignment.Left, FocusMode = Control.FocusModeEnum.All };
        b.Pressed += pressed;
        box.AddChild(b);
        return b;
    }

    /// <summary>Move keyboard/gamepad focus to the first row (or the open tab when there is none), deferred one frame.</summary>
    private void FocusFirst() =>
        (_rows.Rows.Count > 0 ? _rows.Rows[0] : _tabOpen).CallDeferred(Control.MethodName.GrabFocus);

    /// <summary>
    /// This gives a one-line summary of the tab, pick, focusable buttons, focus, track text and
    /// current step.
    /// </summary>
    public string StateText()
    {
        var all = AllButtons();
        var names = new List<string>();
        foreach (var b in all)
        {
            names.Add(b.Name);
        }

        var focused = GetViewport()?.GuiGetFocusOwner() as Button;
        var focus = focused != null && all.Contains(focused) ? focused.Name.ToString() : "-";
        // This looks the pick up among all entries, not only the shown ones. With no entries or no
        // pick it reads "-".
        var shown = _entries is { Count: > 0 } ? new List<QuestEntry>(_entries).Find(e => e.Hash == _picked) : null;
        // Spaces become underscores so every field stays one space-separated key=value token.
        var track = _d.Actions.Visible ? _d.Track.Text.Replace(' ', '_') : "-";
        return $"tab={(_doneTab ? "done" : "open")} picked={shown?.Id ?? "-"} buttons={string.Join(",", names)} focus={focus} track={track} now={(shown?.Now ?? "").Replace(' ', '_')}";
    }

    /// <summary>The record page's named controls.</summary>
    private sealed class Detail
    {
        /// <summary>The quest title.</summary>
        public required Label Title;
        /// <summary>The giver's name line (hidden while unknown).</summary>
        public required Label From;
        /// <summary>The "Now" head line, hidden with its own readout.</summary>
        public required Label NowHead;
        /// <summary>What you're doing right now (hidden when empty).</summary>
        public required Label Now;
        /// <summary>The "Where was" head line.</summary>
        public required Label WhereHead;
        /// <summary>Where the current way began (hidden when empty or the last thing that happened).</summary>
        public required Label Where;
        /// <summary>The "Ways" head line — shown while there are ways.</summary>
        public required Label WaysHead;
        /// <summary>The "Happened" head line — shown while something has happened.</summary>
        public required Label HappenedHead;
        /// <summary>The quest's area (hidden while unknown).</summary>
        public required Label Area;
        public required Label Reward;
        public required KeyedRows<(int, QuestWayView), Label> Ways;
        public required KeyedRows<(int, string), Label> Happened;
        /// <summary>Per-item icon boxes for the reward line.</summary>
        public required KeyedRows<QuestItemReward, HBoxContainer> Rewards;
        /// <summary>
        /// FillDetail reaches the reward line as this container's parent.
        /// </summary>
        public required HBoxContainer RewardItems;
        /// <summary>
        /// Its visibility decides whether the action buttons join the focus order.
        /// </summary>
        public required HBoxContainer Actions;
        /// <summary>Track/Untrack — before Map and Abandon.</summary>
        public required Button Track;
        public required Button Map;
        public required Button Abandon;
    }
}
