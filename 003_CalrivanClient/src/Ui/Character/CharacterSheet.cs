/*
 * Renders the character stats panel. A fixed table of stat keys builds one labelled row per stat
 * under group headers, followed by skill rows, and hovering or focusing any row rewrites the
 * explanation line. Each frame, _Process polls the character source and repaints when its version
 * number moves or its skills list is replaced. Refresh writes the values and diffs the new packet
 * against the previous one. ShowCues then paints per-row cues, giving an item preview priority
 * over the timed what-changed cues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using Godot;
using Calrivan.Client;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Craft;
using Calrivan.Client.Ui.Items;
using Calrivan.Protocol;
namespace Calrivan.Client.Ui.Character;

/// <summary>Stats sheet from real packets: numbers, a what-it-does line, every number labelled, and skill growth.</summary>
public partial class CharacterSheet : VBoxContainer
{
    /// <summary>
    /// Drives construction order, the order Rows() returns and the keys in _byKey. Every key in
    /// Numbers must appear here, because Refresh and ShowCues index _byKey directly and would throw
    /// for a missing key.
    /// </summary>
    private static readonly (string Group, string[] Keys)[] Groups =
    [
        ("ui.character.group.attributes", ["stat.might", "stat.finesse", "stat.lore", "stat.vigour"]),
        ("ui.character.group.vitals", ["stat.health", "stat.stamina", "stat.stamina_regen", "stat.focus"]),
        ("ui.character.group.defence", ["stat.armour", "stat.poise", "stat.rot_resistance"]),
        ("ui.character.group.offence", ["stat.crit"]),
        ("ui.character.group.burden", ["stat.weight_class"]),
    ];

    /// <summary>
    /// How long the what-changed cues stay after a packet changes a number; _Process counts it down
    /// with frame deltas.
    /// </summary>
    public const double ChangedSeconds = 6.0;
    private readonly ICharacterSource _source;
    private readonly ILocalizer _text;
    private readonly VBoxContainer _rows = new() { Name = "Rows" };
    private readonly Godot.Label _level = new() { Name = "Level" };
    private readonly Godot.Label _mode = new() { Name = "Mode" };
    private readonly Godot.Label _explain = new() { Name = "Explain", AutowrapMode = TextServer.AutowrapMode.WordSmart };
    private readonly Dictionary<string, SheetRow> _byKey = new(StringComparer.Ordinal);
    private readonly List<SkillRow> _skills;
    private IReadOnlyList<SkillXpEntry>? _skillsShown;
    /// <summary>
    /// int.MinValue means nothing has been shown yet; Refresh copies the source version here, and
    /// _Process repaints whenever the two differ.
    /// </summary>
    private int _shown = int.MinValue;
    /// <summary>
    /// Baseline for the what-changed diff; it stays null until the first packet, so that packet
    /// produces no change cues.
    /// </summary>
    private StatsPacket? _last;
    private (string Key, int Delta)[] _changed = [];
    private double _changedLeft;
    private string _previewName = "";
    private IReadOnlyList<StatDelta> _preview = [];

    public CharacterSheet(ICharacterSource source, ILocalizer text)
    {
        _source = source;
        _text = text;
        Name = "CharacterSheet";
        CustomMinimumSize = new Vector2(250, 0);
        AddThemeConstantOverride("separation", 2);
        AddChild(new Godot.Label { Name = "SheetTitle", Text = text.Get("ui.character.title"), ThemeTypeVariation = "Heading" });
        AddChild(_level);
        _rows.AddThemeConstantOverride("separation", 0);
        AddChild(_rows);
        AddChild(_mode);
        _explain.CustomMinimumSize = new Vector2(250, 0);
        _explain.Text = text.Get("ui.character.explain_hint");
        AddChild(_explain);
        foreach (var group in Groups)
        {
            // The header name keeps only the part after the last dot, so
            // "ui.character.group.attributes" becomes "Group_attributes".
            _rows.AddChild(new Godot.Label { Name = "Group_" + group.Group[(group.Group.LastIndexOf('.') + 1)..], Text = text.Get(group.Group), ThemeTypeVariation = "SectionHead" });
            foreach (var key in group.Keys)
            {
                var row = new SheetRow(key, text.Get(key));
                row.FocusEntered += () => Explain(key);
                row.MouseEntered += () => Explain(key);
                _byKey[key] = row;
                _rows.AddChild(row);
            }
        }
        _rows.AddChild(new Godot.Label { Name = "Group_skills", Text = text.Get("ui.character.group.skills"), ThemeTypeVariation = "SectionHead" });
        _skills = SkillRow.All(text);
        foreach (var skill in _skills)
        {
            skill.FocusEntered += () => _explain.Text = text.Get("skill.explain");
            skill.MouseEntered += () => _explain.Text = text.Get("skill.explain");
            _rows.AddChild(skill);
        }
        // Fills values at once, showing the waiting text if no packet has arrived yet.
        Refresh();
    }

    /// <summary>Every prop the sheet draws for each stat, so a test can prove none is unlabelled.</summary>
    public IReadOnlyList<Control> Rows() =>
        Groups.SelectMany(g => g.Keys).Select(k => _byKey[k]).Concat<Control>(_skills).ToList();

    /// <summary>Skill rows, for state display and tests.</summary>
    public IReadOnlyList<SkillRow> SkillRows => _skills;

    public Control? FirstRow => _byKey["stat.might"];

    public override void _Process(double delta)
    {
        if (_source.Version != _shown) Refresh();
        // Skills are compared by reference, so only a new list instance repaints them; edits
        // inside the same list are not picked up here.
        if (!ReferenceEquals(_source.Skills, _skillsShown))
        {
            _skillsShown = _source.Skills;
            SkillRow.ShowAll(_skills, _skillsShown);
        }
        if (_changedLeft > 0)
        {
            _changedLeft -= delta;
            // Once the timer runs out, ShowCues falls through to its last branch and clears the
            // change cues and the mode line.
            if (_changedLeft <= 0) ShowCues();
        }
    }

    /// <summary>Marks the stats an item would change.</summary>
    public void Preview(string itemName, IReadOnlyList<StatDelta> deltas)
    {
        _previewName = itemName;
        _preview = deltas;
        ShowCues();
    }

    /// <summary>Removes every preview cue, returning the sheet to the real packet.</summary>
    public void ClearPreview() => Preview("", []);

    /// <summary>Clears every comparison: row cues, the what-changed note, the note header, the explanation, so
    /// the sheet shows the real packet again.</summary>
    public void ResetView()
    {
        // Repaint only when something was actually showing, so an idle sheet stays untouched.
        var changed = _preview.Count > 0 || _changed.Length > 0 || _changedLeft > 0;
        _previewName = "";
        _preview = [];
        _changed = [];
        _changedLeft = 0;
        // Re-baselining on the current packet means the next diff reports only changes that arrive
        // after the reset.
        _last = _source.Stats;
        if (changed) ShowCues();
        var hint = _text.Get("ui.character.explain_hint");
        if (_explain.Text != hint) _explain.Text = hint;
    }

    /// <summary>State dump, so a run can check deltas without reading pixels.</summary>
    public string StateText()
    {
        if (_source.Stats is not { } s) return "none";
        var sb = new StringBuilder();
        // Each stat is appended as " key=value", where weight stays the raw "weight.N" key rather
        // than the localized row text.
        sb.Append(CultureInfo.InvariantCulture, $"level={s.Level} xp={s.Xp}/{s.XpToNext}");
        foreach (var (key, value) in Values(s)) sb.Append(' ').Append(key).Append('=').Append(value);
        sb.Append(" | mode=").Append(_mode.Text.Length > 0 ? _mode.Text : "-").Append(" cues=");
        sb.Append(string.Join(",", _byKey.Values.Where(r => r.Cue.Length > 0).Select(r => $"{r.Key}:{r.Cue}")));
        var stat = GetViewport()?.GuiGetFocusOwner() as SheetRow;
        sb.Append(" | skills=").Append(string.Join(",", _skills.Select(r => r.Text)));
        var skillFocus = GetViewport()?.GuiGetFocusOwner() as SkillRow;
        // A focused stat row reports its stat key, a focused skill row its node name, and anything
        // else "-".
        sb.Append(" | focus=").Append(stat?.Key ?? skillFocus?.Name.ToString() ?? "-").Append(" | explain=").Append(_explain.Text);
        return sb.ToString();
    }

    /// <summary>
    /// Drops the "stat." prefix, so "stat.might" looks up "stat.explain.might".
    /// </summary>
    private void Explain(string key) => _explain.Text = _text.Get("stat.explain." + key[("stat.".Length)..]);

    private void Refresh()
    {
        _shown = _source.Version;
        // Without stats only the stat rows are blanked to "-", and _last is kept, so a later
        // packet is still diffed against the last one seen.
        if (_source.Stats is not { } s)
        {
            _level.Text = _text.Get("ui.character.waiting");
            foreach (var row in _byKey.Values) row.SetValue("-");
            return;
        }
        _level.Text = _text.Get("ui.character.level", s.Level, s.Xp, s.XpToNext);
        foreach (var (key, value) in Values(s))
            _byKey[key].SetValue(value.StartsWith("weight.", StringComparison.Ordinal) ? _text.Get(value) : value);
        if (_last is { } old)
        {
            var now = Numbers(s);
            var before = Numbers(old);
            // Numbers returns both arrays in the same order, so pairing by index is valid. For
            // example, Might going from 10 to 12 gives ("stat.might", 2), and unchanged stats are
            // dropped.
            _changed = now.Select((n, i) => (n.Key, n.Value - before[i].Value)).Where(d => d.Item2 != 0).ToArray();
            if (_changed.Length > 0)
            {
                // A real change restarts the timer and discards any item preview, so the change
                // cues are what the player sees.
                _changedLeft = ChangedSeconds;
                _preview = [];
            }
        }
        _last = s;
        ShowCues();
    }

    private void ShowCues()
    {
        // Every row is cleared first, so only the branch below decides which cues are visible.
        foreach (var row in _byKey.Values) row.SetCue("", "ink-muted");
        if (_preview.Count > 0)
        {
            _mode.Text = _text.Get("ui.character.preview", _previewName ?? "");
            foreach (var d in _preview)
            {
                // Item deltas use "stat.weight" while the sheet row is "stat.weight_class"; deltas
                // for stats without a row are skipped.
                var key = d.Key == "stat.weight" ? "stat.weight_class" : d.Key;
                if (!_byKey.TryGetValue(key, out var row)) continue;
                // A zero delta still shows a cue when the delta was explicitly compared.
                var cue = StatDeltas.Cue(d.Key, d.Delta, d.Compared || d.Delta != 0, _text.Get);
                // The weight cue gets the localized weight label in front of it.
                if (d.Key == "stat.weight" && cue.Length > 0) cue = _text.Get("stat.weight") + " " + cue;
                row.SetCue(cue, StatDeltas.Token(d.Key, d.Delta));
            }
        }
        else if (_changedLeft > 0 && _changed.Length > 0)
        {
            _mode.Text = _text.Get("ui.character.changed");
            foreach (var (key, delta) in _changed)
            {
                // The reverse mapping applies only to the colour token; the cue text still uses
                // the row key.
                var mapped = key == "stat.weight_class" ? "stat.weight" : key;
                _byKey[key].SetCue(StatDeltas.Cue(key, delta, true, _text.Get), StatDeltas.Token(mapped, delta));
            }
        }
        else _mode.Text = "";
    }

    /// <summary>
    /// Lists stats in the Groups order, which the index-based diff in Refresh relies on.
    /// </summary>
    private static (string Key, int Value)[] Numbers(StatsPacket s) =>
    [
        ("stat.might", (int)s.Might), ("stat.finesse", (int)s.Finesse), ("stat.lore", (int)s.Lore), ("stat.vigour", (int)s.Vigour),
        ("stat.health", (int)s.HealthMax), ("stat.stamina", (int)s.StaminaMax), ("stat.stamina_regen", (int)s.StaminaPerSecond), ("stat.focus", (int)s.FocusCap),
        ("stat.armour", (int)s.ArmourPerMille), ("stat.poise", (int)s.Poise), ("stat.rot_resistance", (int)s.RotResistance),
        ("stat.crit", (int)s.CritPerMille),
        ("stat.weight_class", (int)s.WeightClass),
    ];

    /// <summary>
    /// Weight class becomes a localization key such as "weight.2"; every other number goes through
    /// StatDeltas.Format.
    /// </summary>
    private static IEnumerable<(string Key, string Value)> Values(StatsPacket s) =>
        Numbers(s).Select(n => (n.Key, n.Key == "stat.weight_class" ? "weight." + n.Value.ToString(CultureInfo.InvariantCulture) : StatDeltas.Format(n.Key, n.Value)));
}
