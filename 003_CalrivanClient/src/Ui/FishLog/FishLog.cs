/*
 * Builds the fishing journal and shows it in a window. FishLogModel joins the server's per-fish
 * log lines onto the loaded fish and node-kind catalogs, making one WaterPage per distinct water
 * among spot kinds and collecting the title keys earned so far. FishLogWindow draws a model as a
 * column: a titles label, one toggle tab per page, a header with the page's caught count, one
 * label per fish row, and a close button. Show swaps in a new model and Open picks a page, and
 * both redraw everything through Sync. A module initializer registers the journal and records
 * launch parts by key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;
using Layout = Calrivan.Client.UiShell.Layout;

namespace Calrivan.Client.Ui.FishLog;

/// <summary>
/// One page of the fishing journal: a water and its fish rows.
///
/// Row order is <c>(level, id)</c>, not fish hash.
/// </summary>
public sealed record WaterPage
{
    public WaterPage(string Water, IReadOnlyList<FishRowView> Rows)
    {
        this.Water = Water;
        this.Rows = Rows;
    }

    public string Water { get; init; }
    public IReadOnlyList<FishRowView> Rows { get; init; }

    /// <summary>
    /// Recounted on every access, so it always matches the current Rows.
    /// </summary>
    public int Caught => Rows.Count(r => r.Caught);
    /// <summary>
    /// A page with no rows is never complete, so it never grants its title. For example, 3 rows
    /// with 3 caught gives true, and 0 rows gives false.
    /// </summary>
    public bool Complete => Rows.Count > 0 && Caught == Rows.Count;

    /// <summary>
    /// Both keys use the water string as it stands, with no ':' to '.' replacement.
    /// </summary>
    public string NameKey => $"fish.water.{Water}";
    public string TitleKey => $"fish.title.water.{Water}";
}

/// <summary>
/// The fishing journal as pure data: joins the server's log lines
/// (<see cref="FishLogLine"/>) onto the fish catalog the world loaded.
/// </summary>
public sealed class FishLogModel
{
    public FishLogModel(
        IReadOnlyList<FishLogLine> lines,
        IReadOnlyList<FishDef> fish,
        IReadOnlyList<NodeKindDef> kinds)
    {
        // If several lines share a fish hash, the last one wins.
        var byFish = new Dictionary<uint, FishLogLine>();
        foreach (var l in lines)
        {
            byFish[l.Fish] = l;
        }

        // Distinct keeps the first occurrence, so each water is placed by its lowest-sorted spot
        // kind. For example, spots (level 5, lake), (1, river), (3, lake) give the order river,
        // lake.
        var waters = kinds
            .Where(k => k.IsSpot)
            .OrderBy(k => k.Level)
            .ThenBy(k => k.Id, StringComparer.Ordinal)
            .Select(k => k.Water)
            .Distinct()
            .ToList();

        // A fish that lives in several waters gets a row on each of those pages. A catch also
        // counts as seen. A fish with no log line gets an all-zero, unseen row.
        Pages = waters.Select(
                w => new WaterPage(
                    w,
                    fish.Where(f => f.LivesIn(w))
                        .OrderBy(f => f.Level)
                        .ThenBy(f => f.Id, StringComparer.Ordinal)
                        .Select(f => byFish.TryGetValue(f.Hash, out var l)
                            ? new FishRowView(f, l.Count > 0, l.Seen || l.Count > 0, l.Count, l.BestCm, l.Perfects)
                            : new FishRowView(f, false, false, 0, 0, 0))
                        .ToList()))
                        .ToList();

        // Ordinary titles follow completed pages in page order. Legendary
        // titles for caught legendary fish are appended afterwards in fish
        // catalog order.
        var titles = Pages.Where(p => p.Complete).Select(p => p.TitleKey).ToList();
        // Legendary titles depend only on a catch, not on any page being complete.
        titles.AddRange(
            fish.Where(f => f.Legendary && byFish.TryGetValue(f.Hash, out var l) && l.Count > 0).Select(TitleKeyOf));
        Titles = titles;
    }

    /// <summary>
    /// Both catalogs are read from the "skills" content set.
    /// </summary>
    public static FishLogModel Shipped(IReadOnlyList<FishLogLine> lines) =>
        new(lines, HgContent.Shipped.All<FishDef>("skills"), HgContent.Shipped.All<NodeKindDef>("skills"));

    public IReadOnlyList<WaterPage> Pages { get; }

    public IReadOnlyList<string> Titles { get; }

    /// <summary>
    /// i18n keys: <c>item:&lt;ref&gt;</c> becomes <c>item.&lt;ref&gt;</c>, and
    /// a fish id becomes its title key the same way.
    /// </summary>
    public static string NameKeyOf(FishDef d) => "item." + d.Item.Replace(':', '.');

    /// <summary>
    /// For example, id "a:b" gives "fish.title.a.b".
    /// </summary>
    public static string TitleKeyOf(FishDef d) => "fish.title." + d.Id.Replace(':', '.');

    /// <summary>
    /// Uses the enum member name in lower case, so a value printed as Dusk gives "fish.time.dusk".
    /// </summary>
    public static string TimeKeyOf(FishDef d) => "fish.time." + d.Time.ToString().ToLowerInvariant();

    /// <summary>
    /// Compact summary for inspection, for example "pages=river:2/5,lake:0/3 titles=1".
    /// </summary>
    public string StateText() =>
        $"pages={string.Join(",", Pages.Select(p => $"{p.Water}:{p.Caught}/{p.Rows.Count}"))} titles={Titles.Count}";
}

/// <summary>
/// The journal, as the game's own window.
///
/// A book of one page per water, picked by a row of tabs; the header shows
/// how many of the page's fish have been caught.
/// </summary>
public partial class FishLogWindow : WindowContent
{
    /// <summary>
    /// Sets the column's minimum width. Labels take this width less a spacing step so they wrap
    /// inside it.
    /// </summary>
    private const int Width = 480;

    private readonly ILocalizer _text;
    private readonly VBoxContainer _column = new()
    {
        Name = "Column",
        CustomMinimumSize = new Vector2(Width, 0),
    };
    private readonly HBoxContainer _tabs = new() { Name = "Tabs" };
    private readonly VBoxContainer _rows = new() { Name = "Rows" };
    private readonly Label _titles;
    private readonly Label _header;
    private readonly Button _close;
    private readonly List<Button> _buttons = new();

    private FishLogModel _model;

    public FishLogWindow(FishLogModel model, ILocalizer text)
    {
        _model = model;
        _text = text;
        Name = "FishLogWindow";
        WindowTag = "fishlog";
        Dockable = false;
        CanPin = false;

        // Children are added in display order: titles, tabs, header, rows, then close.
        _column.AddThemeConstantOverride("separation", Layout.Spacing.Default(3));
        _rows.AddThemeConstantOverride("separation", Layout.Spacing.Default(1));
        AddChild(_column);

        _titles = Text("Titles", "", dim: true);
        _column.AddChild(_titles);
        _column.AddChild(_tabs);
        _header = Text("Header", "", heading: true);
        _column.AddChild(_header);
        _column.AddChild(_rows);

        _close = new Button
        {
            Name = "Close",
            Text = text.Get("ui.fishlog.close"),
            ThemeTypeVariation = "SecondaryButton",
            FocusMode = Control.FocusModeEnum.All,
        };
        // The window does not close itself; it only raises Closed for its owner to handle.
        _close.Pressed += () => Closed?.Invoke();
        _column.AddChild(_close);

        // Sync runs first so the measured minimum size includes the content. The handler keeps the
        // window's size in step as rows and tabs change.
        Sync();
        CustomMinimumSize = _column.GetCombinedMinimumSize();
        _column.MinimumSizeChanged += () => CustomMinimumSize = _column.GetCombinedMinimumSize();
    }

    public event Action Closed;

    public FishLogModel Model => _model;

    public int Page { get; private set; }

    public IReadOnlyList<Button> Buttons => _buttons;

    public override Calrivan.Client.UiShell.Contracts.WindowSettings Settings =>
        Calrivan.Client.UiShell.Windows.WindowFit.ContentSized(base.Settings);

    public override string Title => _text.Get("ui.fishlog.title");

    public override void OnShown()
    {
        base.OnShown();
        if (_buttons.Count > 0)
        {
            // Deferred so the focus grab runs at idle time, after the current processing.
            _buttons[0].CallDeferred(Control.MethodName.GrabFocus);
        }
    }

    public void Show(FishLogModel model)
    {
        _model = model;
        Sync();
    }

    public void Open(int page)
    {
        // For example, with 5 pages Open(9) shows page 4. With no pages it gives 0.
        Page = Math.Clamp(page, 0, Math.Max(0, _model.Pages.Count - 1));
        Sync();
    }

    private void Sync()
    {
        var t = _text;
        _titles.Text = _model.Titles.Count == 0
            ? t.Get("ui.fishlog.no_titles")
            : t.Get("ui.fishlog.titles", string.Join(", ", ConvertAll(_model.Titles, t.Get)));
        SyncTabs();
        // RemoveChild detaches at once, while QueueFree only frees at the end of the frame.
        // Without detaching, the old rows would still count in GetChildCount.
        foreach (var c in _rows.GetChildren().ToArray())
        {
            _rows.RemoveChild(c);
            c.QueueFree();
        }

        // With no pages, the rows stay empty and the header keeps its earlier text.
        if (_model.Pages.Count == 0)
        {
            return;
        }

        var p = _model.Pages[Page];
        // Arguments in order: water name, caught count, row count, translated title.
        _header.Text = t.Get(
            p.Complete ? "ui.fishlog.page_full" : "ui.fishlog.page",
            t.Get(p.NameKey),
            p.Caught.ToString(CultureInfo.InvariantCulture),
            p.Rows.Count.ToString(CultureInfo.InvariantCulture),
            t.Get(p.TitleKey));
        for (var i = 0; i < p.Rows.Count; i++)
        {
            // Uncaught rows are drawn muted.
            _rows.AddChild(Text("Row" + i.ToString(CultureInfo.InvariantCulture), RowText(p.Rows[i]), dim: !p.Rows[i].Caught));
        }
    }

    private void SyncTabs()
    {
        // Tabs are only ever added. Surplus tabs from a larger model are hidden below rather than
        // freed.
        while (_tabs.GetChildCount() < _model.Pages.Count)
        {
            // A new local on each pass, so each tab's handler keeps its own page index.
            var index = _tabs.GetChildCount();
            var b = new Button
            {
                ToggleMode = true,
                FocusMode = Control.FocusModeEnum.All,
            };
            b.Pressed += () => Open(index);
            _tabs.AddChild(b);
        }

        // Rebuilt as the visible tabs followed by close. OnShown focuses the first entry, and
        // StateText lists these names.
        _buttons.Clear();
        for (var i = 0; i < _tabs.GetChildCount(); i++)
        {
            var b = _tabs.GetChild<Button>(i);
            b.Visible = i < _model.Pages.Count;
            if (!b.Visible)
            {
                continue;
            }

            var page = _model.Pages[i];
            b.Name = "Tab" + page.Water;
            b.Text = _text.Get(page.NameKey);
            // Marks only the current page's tab. No signal is sent, so this does not call Open
            // again.
            b.SetPressedNoSignal(i == Page);
            _buttons.Add(b);
        }

        _buttons.Add(_close);
    }

    private string RowText(FishRowView r)
    {
        var t = _text;
        var level = r.Def.Level.ToString(CultureInfo.InvariantCulture);
        if (r.Caught)
        {
            // Arguments: fish name, catch count, best size in cm, perfect count. Legendary catches
            // are then wrapped in an extra format.
            var caught = t.Get(
                "ui.fishlog.row",
                t.Get(FishLogModel.NameKeyOf(r.Def)),
                r.Count.ToString(CultureInfo.InvariantCulture),
                r.BestCm.ToString(CultureInfo.InvariantCulture),
                r.Perfects.ToString(CultureInfo.InvariantCulture));
            return r.Def.Legendary ? t.Get("ui.fishlog.legendary", caught) : caught;
        }

        // An uncaught legendary shows its name and conditions only once it
        // has been seen; before that, only a generic hint.
        if (r.Def.Legendary)
        {
            return r.Seen
                ? t.Get("ui.fishlog.conditions", t.Get(FishLogModel.NameKeyOf(r.Def)), t.Get(FishLogModel.TimeKeyOf(r.Def)), level)
                : t.Get("ui.fishlog.hint_legendary");
        }

        // Ordinary uncaught fish show only their level.
        return t.Get("ui.fishlog.hint", level);
    }

    /// <summary>
    /// Translates each key in order into a list the same length.
    /// </summary>
    private static List<string> ConvertAll(IReadOnlyList<string> keys, Func<string, string> get)
    {
        var list = new List<string>(keys.Count);
        foreach (var k in keys)
        {
            list.Add(get(k));
        }

        return list;
    }

    /// <summary>
    /// When both flags are set, heading wins over dim.
    /// </summary>
    private static Label Text(string name, string text, bool dim = false, bool heading = false) => new()
    {
        Name = name,
        Text = text,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        CustomMinimumSize = new Vector2(Width - Layout.Spacing.Default(5), 0),
        ThemeTypeVariation = heading ? "SectionHead" : dim ? "LabelMuted" : "",
    };

    public string StateText()
    {
        var names = new List<string>();
        foreach (var b in _buttons)
        {
            names.Add(b.Name);
        }

        // Reports a focused control only if it is one of the journal's own buttons, otherwise "-".
        string focus = GetViewport()?.GuiGetFocusOwner() is Button f && _buttons.Contains(f) ? (string)f.Name : "-";
        var water = _model.Pages.Count > 0 ? _model.Pages[Page].Water : "-";
        return $"page={water} rows={_rows.GetChildCount()} buttons={string.Join(",", names)} focus={focus} {_model.StateText()}";
    }
}

/// <summary>
/// Registration of the journal and records launch parts at startup.
/// </summary>
internal static class FishLogLaunchParts
{
    /// <summary>
    /// Runs when the module loads, so both factories are in the catalog before any lookup by key.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("ui.fishlog", () => new FishLogPart());
        LaunchPartCatalog.Register("ui.records", () => new RecordsBoardPart());
    }
}
