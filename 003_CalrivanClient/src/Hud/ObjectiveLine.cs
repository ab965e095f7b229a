using System.Collections.Generic;
using System.Text;
using Godot;

namespace Calrivan.Client.Hud;

/// <summary>
/// The tracked-objectives stack on the heads-up: top-right directly under (or over) the wayfinding map,
/// with each tracked quest's next step plus any sub-objectives as lines,
/// and the framed distance readout as the stack's head.
/// </summary>
public partial class ObjectiveLine : Godot.Control
{
    public static readonly Godot.Color TitleInk = new("#ffd36b");
    public static readonly Godot.Color LineInk = new(0.88f, 0.84f, 0.75f, 1f);
    public static readonly Godot.Color MetInk = new("#b5d68e");

    private const float Gap = 8f;
    private const float MaxWidth = 380f;
    private const float HeadRoom = 70f; // the title's share of the diamond + distance on the top row
    private const int NowFontSize = 14; // the quest's current-objective line
    private const int TitleFontSize = 13, LineFontSize = 13;
    private const int MaxLines = 8; // checkbox lines per quest

    private readonly PanelContainer _pill;
    private readonly VBoxContainer _list;
    private readonly Godot.Label _distance;
    private readonly List<Entry> _entries = [];
    private string _shown = "";

    public ObjectiveLine()
    {
        Name = "ObjectiveLine";
        MouseFilter = MouseFilterEnum.Ignore;
        _pill = new PanelContainer { Name = "Pill", MouseFilter = MouseFilterEnum.Ignore };
        _pill.AddThemeStyleboxOverride("panel", PlayerHud.PlateBox(10, 6));
        AddChild(_pill);
        _list = new VBoxContainer { Name = "Quests", MouseFilter = MouseFilterEnum.Ignore };
        _list.AddThemeConstantOverride("separation", 8);
        _pill.AddChild(_list);
        _distance = NewLabel("Distance", TitleInk, TitleFontSize);
        // Keeps the distance on the first line when the title wraps.
        _distance.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        for (var i = 0; i < 3; i++) _entries.Add(NewEntry(i));
    }

    /// <summary>The top quest's current objective (Set wraps the single-quest form); "" when nothing is tracked.</summary>
    public string Text => Shown > 0 ? _entries[0].Now.Text : "";
    public string DistanceText => _distance.Text;     // the head's framed value; "" when hidden

    /// <summary>How many quests the stack shows (up to three).</summary>
    public int Shown { get; private set; }
    public string Readout() => _shown;

    /// <summary>Single-quest form: the current step under the bare diamond-and-distance head.</summary>
    public void Set(string text, string distance) => SetQuests(
        text.Length > 0 ? [new TrackedQuestView("", text, System.Array.Empty<(string, bool)>())] : System.Array.Empty<TrackedQuestView>(), distance);

    /// <summary>Tracked quests, highest precedence first (what the host names under each diamond); "" distance hides the head.</summary>
    public void SetQuests(IReadOnlyList<TrackedQuestView> quests, string distance)
    {
        // The distance is written before the change check, so it can update every frame without
        // rebuilding the stack, because the key leaves the distance out.
        _distance.Text = distance;
        _distance.Visible = distance.Length > 0;
        var key = Key(quests);
        // An empty list builds "", the same as the starting key, so a first call with nothing
        // tracked returns here.
        if (key == _shown) return;
        _shown = key;
        // At most three quests show, because there are only three entries. Any extras are dropped.
        Shown = System.Math.Min(quests.Count, _entries.Count);
        var width = 10f;
        for (var i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];
            e.Box.Visible = i < Shown;
            if (i >= Shown) continue;
            var quest = quests[i];
            var named = quest.Title.Length > 0;
            e.Title.Text = named ? quest.Title : quest.Now;
            e.Title.AddThemeColorOverride("font_color", named ? TitleInk : PlayerHud.Cream);
            // The font size must be set before the Measure call below, because Measure reads the
            // label's current theme font size.
            e.Title.AddThemeFontSizeOverride("font_size", named ? TitleFontSize : NowFontSize);
            e.Now.Text = quest.Now;
            // A quest with no title shows its current step in the title row, so the separate step
            // label is hidden to keep it from showing twice.
            e.Now.Visible = named;
            // Only entry 0's head also holds the diamond and the distance, so its title is
            // measured with HeadRoom added.
            width = System.MathF.Max(width, Measure(e.Title, e.Title.Text) + (i == 0 ? HeadRoom : 0f));
            width = System.MathF.Max(width, Measure(e.Now, quest.Now));
            for (var j = 0; j < e.Lines.Length; j++)
            {
                var label = e.Lines[j];
                // Only the first MaxLines (8) lines can show, but the key still includes every
                // line.
                label.Visible = j < quest.Lines.Count;
                if (!label.Visible) continue;
                label.Text = "• " + quest.Lines[j].Text;
                label.AddThemeColorOverride("font_color", quest.Lines[j].Met ? MetInk : LineInk);
                width = System.MathF.Max(width, Measure(label, label.Text));
            }
        }
        // Past 380 px the labels wrap at word boundaries instead of widening the pill.
        width = System.MathF.Min(width, MaxWidth);
        for (var i = 0; i < _entries.Count; i++)
        {
            var entry = _entries[i];
            // This gives back entry 0's HeadRoom, so its title plus the diamond and distance span
            // the same width as the lines below.
            entry.Title.CustomMinimumSize = new Vector2(width - (i == 0 ? HeadRoom : 0f), 0f);
            entry.Now.CustomMinimumSize = new Vector2(width, 0f);
            foreach (var line in entry.Lines) line.CustomMinimumSize = new Vector2(width, 0f);
        }
        _pill.Visible = Shown > 0;
    }

    /// <summary>Right-aligned with the map, just under it, or just above it when it sits at the bottom; sizes to the
    /// pill's own content (ResetSize again picks up prompt lines that arrive since the last frame).</summary>
    public void Place(Rect2? map, bool bottom)
    {
        // Containers grow but don't shrink by themselves, so the size is reset before reading the
        // minimum size.
        _pill.ResetSize();
        var pill = _pill.GetCombinedMinimumSize();
        var viewport = GetViewportRect().Size;
        // The right edge lines up with the map's right edge, or sits 24 px in from the viewport's
        // edge when there is no map. For example, a map ending at 1200 with a 300-wide pill gives
        // x = 900.
        var x = (map?.End.X ?? viewport.X - 24f) - pill.X;
        // When the map is at the bottom, the pill sits above it: the map's top, minus the 8 px
        // Gap, minus the pill's height. With no map, the pill sits at y = 52.
        var y = map is { } m ? (bottom ? m.Position.Y - Gap - pill.Y : m.End.Y + Gap) : 52f;
        _pill.Position = new Vector2(x, y);
    }

    /// <summary>Equal exactly when the stacks are equal top-to-bottom, so an unchanged stack (the every-frame case) never resizes.</summary>
    private static string Key(IReadOnlyList<TrackedQuestView> quests)
    {
        var key = new StringBuilder();
        foreach (var quest in quests)
        {
            if (key.Length > 0) key.Append(" | ");
            key.Append(quest.Title).Append(": ").Append(quest.Now);
            foreach (var (text, met) in quest.Lines)
                key.Append(met ? " [x] " : " [ ] ").Append(text);
        }
        return key.ToString();
    }

    private static float Measure(Godot.Label label, string text) =>
        label.GetThemeFont("font").GetStringSize(text, fontSize: label.GetThemeFontSize("font_size")).X + 4f;

    private Entry NewEntry(int index)
    {
        var box = new VBoxContainer { Name = $"Quest{index}", MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        box.AddThemeConstantOverride("separation", 1);
        _list.AddChild(box);
        var head = new HBoxContainer { Name = "Head", MouseFilter = MouseFilterEnum.Ignore };
        head.AddThemeConstantOverride("separation", 8);
        box.AddChild(head);
        if (index == 0) head.AddChild(new ObjectiveDiamond
            { Name = "Diamond", CustomMinimumSize = new Vector2(14f, 14f), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        var title = NewLabel("Title", TitleInk, TitleFontSize);
        title.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        // The title's ExpandFill pushes the distance to the right end of the head row.
        if (index == 0) head.AddChild(_distance);
        var now = NewLabel("Text", PlayerHud.Cream, NowFontSize);
        now.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
        box.AddChild(now);
        var lines = new Godot.Label[MaxLines];
        for (var i = 0; i < MaxLines; i++)
        {
            lines[i] = NewLabel($"Line{i}", LineInk, LineFontSize);
            lines[i].AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
            lines[i].Visible = false;
            box.AddChild(lines[i]);
        }
        return new Entry(box, title, now, lines);
    }

    private static Godot.Label NewLabel(string name, Color ink, int size)
    {
        var label = new Godot.Label { Name = name, MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(10f, 0f) };
        label.AddThemeColorOverride("font_color", ink);
        label.AddThemeFontSizeOverride("font_size", size);
        PlayerHud.Outlined(label, 3);
        return label;
    }

    /// <summary>One quest's block: optional diamond-topped title row, the current objective, checkbox lines. Outlined
    /// per line, so the block carries no <see cref="PlayerHud.PlateBox"/> of its own — one plate, behind the whole stack.</summary>
    private sealed record Entry(VBoxContainer Box, Godot.Label Title, Godot.Label Now, Godot.Label[] Lines);
}

/// <summary>The on-brand quest-callout marker: a golden diamond, ink-outlined (the <see cref="PlayerHud.Pip"/> language).</summary>
public partial class ObjectiveDiamond : Godot.Control
{
    public override void _Draw()
    {
        var c = Size / 2f;
        // A 14×14 control gives r = 6 for the gold fill and 7.5 for the outline underneath it.
        var r = System.MathF.Min(Size.X, Size.Y) / 2f - 1f;
        DrawColoredPolygon(Points(r + 1.5f), PlayerHud.Outline);
        DrawColoredPolygon(Points(r), new Color("#ffd36b"));

        Vector2[] Points(float q) => [
            c + new Vector2(0, -q), c + new Vector2(q, 0), c + new Vector2(0, q), c + new Vector2(-q, 0)];
    }
}
