/*
 * Builds and refreshes one row per craft skill: a name label, a level label, a progress bar and an
 * xp label. All creates the rows from a catalog's skills with localized labels, ShowAll matches xp
 * entries to rows by skill hash, and Show asks the catalog for the level standing that fills the
 * widgets. A focused row draws its own rounded ring.
 */
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft;

// One skill line: label, level, progress bar and xp. Not a Button --- skills are not
// actions; focus draws the theme's ring.
public partial class SkillRow : HBoxContainer
{
    private readonly Label _level;
    private readonly ProgressBar _bar;
    private readonly Label _xp;

    public SkillRow(SkillDef skill, string label)
    {
        _level = new Label { Name = "Level", HorizontalAlignment = HorizontalAlignment.Right, CustomMinimumSize = new Vector2(30, 0) };
        _bar = new ProgressBar { Name = "Bar", MinValue = 0, MaxValue = 1, ShowPercentage = false, CustomMinimumSize = new Vector2(70, 8) };
        _xp = new Label { Name = "Xp", HorizontalAlignment = HorizontalAlignment.Right, CustomMinimumSize = new Vector2(90, 0) };
        Skill = skill;
        // Keeps the part of the id after the first colon, so "craft:smithing" becomes
        // "Skill_smithing"; an id with no colon gives IndexOf -1 and keeps the whole id.
        Name = "Skill_" + skill.Id[(skill.Id.IndexOf(':') + 1)..];
        FocusMode = FocusModeEnum.All;
        // The children ignore the mouse, so clicks land on the row itself, which can take focus.
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeConstantOverride("separation", 6);
        AddChild(new Label { Name = "Name", Text = label, SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        _level.MouseFilter = MouseFilterEnum.Ignore;
        _bar.MouseFilter = MouseFilterEnum.Ignore;
        _bar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _xp.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_level);
        AddChild(_bar);
        AddChild(_xp);
        // Redraws on each focus change so _Draw adds or removes the ring.
        FocusEntered += QueueRedraw;
        FocusExited += QueueRedraw;
        Show(0);
    }

    public SkillDef Skill { get; }

    // "Name:Level:Xp", with spaces stripped from the xp text.
    public string Text => $"{GetNode<Label>("Name").Text}:{_level.Text}:{_xp.Text.Replace(" ", "")}";

    public void Show(int xp)
    {
        (int level, int into, int span) = CraftCatalog.Standing(Skill, xp);
        _level.Text = level.ToString(CultureInfo.InvariantCulture);
        // When span is zero or less, the bar shows full (1 of 1) and the xp label shows xp alone,
        // with no Skill.Xp target.
        _bar.MaxValue = span > 0 ? span : 1;
        _bar.Value = span > 0 ? into : 1;
        _xp.Text = span > 0 ? $"{xp} / {Skill.Xp[level]}" : xp.ToString(CultureInfo.InvariantCulture);
    }

    public static List<SkillRow> All(ILocalizer text, CraftCatalog? catalog = null)
    {
        List<SkillRow> rows = [];
        foreach (SkillDef skill in (catalog ?? CraftCatalog.Shipped).Skills)
        {
            rows.Add(new SkillRow(skill, text.Get(CraftCatalog.SkillKey(skill.Id))));
        }
        return rows;
    }

    public static void ShowAll(IEnumerable<SkillRow> rows, IReadOnlyList<SkillXpEntry> skills)
    {
        foreach (SkillRow row in rows)
        {
            // A skill with no matching entry shows 0 xp; if several entries match, the last one
            // wins.
            int xp = 0;
            foreach (SkillXpEntry entry in skills)
            {
                if (entry.Skill == row.Skill.Hash)
                {
                    xp = (int)entry.Xp;
                }
            }
            row.Show(xp);
        }
    }

    public override void _Draw()
    {
        if (!HasFocus())
        {
            return;
        }
        // Falls back to gold when the theme has no focus_ring color under Tokens.
        Color ring = HasThemeColor("focus_ring", "Tokens") ? GetThemeColor("focus_ring", "Tokens") : Colors.Gold;
        StyleBoxFlat style = new() { DrawCenter = false, BorderColor = ring };
        style.SetBorderWidthAll(2);
        style.SetCornerRadiusAll(4);
        // Grow(1) places the 2-pixel border one pixel outside the row's rect.
        DrawStyleBox(style, new Rect2(Vector2.Zero, Size).Grow(1));
    }
}
