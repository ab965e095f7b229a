using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.FishLog;

/// <summary>The record board: the records under one notice board, mirroring its last packet. Each line
/// leads with its fish's catalogue name ("?" for a fish this client's content doesn't know).</summary>
public partial class RecordsBoardWindow : WindowContent
{
    private const int Width = 440;
    /// <summary>
    /// Built once on first use and shared by every board window.
    /// </summary>
    private static readonly Lazy<Dictionary<uint, FishDef>> s_fish = new(static () =>
    {
        var byHash = new Dictionary<uint, FishDef>();
        foreach (var def in Calrivan.World.HgContent.Shipped.All<FishDef>("skills"))
            byHash[def.Hash] = def;
        return byHash;
    });

    private readonly ILocalizer _text;
    private readonly VBoxContainer _column = new() { Name = "Column", CustomMinimumSize = new Vector2(Width, 0) };
    private readonly VBoxContainer _lines = new() { Name = "Lines" };
    private readonly Button _close;
    private FishBoardPacket _board;

    public RecordsBoardWindow(FishBoardPacket board, ILocalizer text)
    {
        _board = board;
        _text = text;
        Name = "RecordsBoardWindow";
        WindowTag = "records";
        Dockable = false;
        CanPin = false;
        _column.AddThemeConstantOverride("separation", Spacing.Default(3));
        _lines.AddThemeConstantOverride("separation", Spacing.Default(2));
        AddChild(_column);
        _column.AddChild(Text("Week", text.Get("ui.fishboard.week"), dim: true));
        _column.AddChild(_lines);
        _close = new Button
        {
            Name = "Close",
            Text = text.Get("ui.fishboard.close"),
            ThemeTypeVariation = "SecondaryButton",
            FocusMode = Control.FocusModeEnum.All,
        };
        _close.Pressed += () => Closed?.Invoke();
        _column.AddChild(_close);
        Sync();
        CustomMinimumSize = _column.GetCombinedMinimumSize();
        // Keeps the window's minimum size following the column as lines are added or removed.
        _column.MinimumSizeChanged += () => CustomMinimumSize = _column.GetCombinedMinimumSize();
    }

    /// <summary>Fires when the close button is pressed.</summary>
    public event Action? Closed;

    /// <summary>The shown packet (tests). The window mirrors; nothing here holds predicted state.</summary>
    public FishBoardPacket Board => _board;

    /// <summary>Content-sized placement, at 0.55 of the height.</summary>
    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings) with { DefaultPositionY = 0.55f };

    public override string Title => _text.Get("ui.fishboard.title");

    /// <summary>Keyboard affordance: focus the close button.</summary>
    public override void OnShown()
    {
        base.OnShown();
        // Deferred, so focus is taken after showing finishes.
        _close.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>The arrival: the mirrored packet replaces whatever the open board showed.</summary>
    public void Show(FishBoardPacket board)
    {
        _board = board;
        Sync();
    }

    private void Sync()
    {
        foreach (var child in _lines.GetChildren())
        {
            // Removed at once, not just queued, so old lines stop counting toward layout and size
            // before the new ones are added.
            _lines.RemoveChild(child);
            child.QueueFree();
        }
        // A null Lines is shown as an empty board.
        var lines = _board.Lines ?? [];
        if (lines.Length == 0) _lines.AddChild(Text("Empty", _text.Get("ui.fishboard.empty"), dim: true));
        // Ordered by the fish's level, then id; unknown fish go last.
        var ordered = new List<FishBoardLine>(lines);
        // Tuples compare Level first, then Id. Unknown fish get int.MaxValue, so they sort last.
        // List.Sort is not stable, so fish with equal keys may come out in any order.
        ordered.Sort((a, b) => Order(a.Fish).CompareTo(Order(b.Fish)));
        foreach (var line in ordered)
        {
            var name = s_fish.Value.TryGetValue(line.Fish, out var fish)
                ? _text.Get(FishLogModel.NameKeyOf(fish))
                : "?";
            _lines.AddChild(Text("Fish" + line.Fish.ToString(CultureInfo.InvariantCulture), name, heading: true));
            // Ranks are 1-based in packet order; the third record reads "3".
            for (var i = 0; i < line.Records.Length; i++)
                _lines.AddChild(Text("", _text.Get("ui.fishboard.record",
                    (i + 1).ToString(CultureInfo.InvariantCulture), line.Records[i].Name,
                    line.Records[i].SizeCm.ToString(CultureInfo.InvariantCulture))));
        }
    }

    private static (int Level, string Id) Order(uint fish) =>
        s_fish.Value.TryGetValue(fish, out var def) ? (def.Level, def.Id) : (int.MaxValue, "");

    private static Label Text(string name, string text, bool dim = false, bool heading = false)
    {
        var label = new Label
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(Width - Spacing.Default(5), 0),
            ThemeTypeVariation = heading ? "SectionHead" : dim ? "LabelMuted" : "",
        };
        // An empty name leaves the default node name.
        if (name.Length > 0) label.Name = name;
        return label;
    }

    /// <summary>Harness dump: the number of fish lines, the total record count and whether the close
    /// button holds focus.</summary>
    public string StateText()
    {
        var records = 0;
        foreach (var line in _board.Lines ?? []) records += line.Records.Length;
        var focus = GetViewport()?.GuiGetFocusOwner() is { } owner && ReferenceEquals(owner, _close) ? "Close" : "-";
        return $"fish={(_board.Lines ?? []).Length} records={records} focus={focus}";
    }
}
