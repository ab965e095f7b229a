using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft.Model;

/// <summary>
/// Recipes, craft actions, skills and node kinds from content: skills in page order, recipes sorted
/// under their skill, and lookups by hash. Pure data, no Godot types. A lookup of an unknown hash
/// returns null, never a throw.
/// </summary>
public sealed class CraftCatalog
{
    // Page order of the known skills; ids this table does not know sort after them, by ordinal id.
    private static readonly string[] PageOrder =
        ["base:woodcutting", "base:carpentry", "base:foraging", "base:cooking",
         "base:mining", "base:smithing", "base:tailoring"];

    private readonly Dictionary<uint, RecipeDef> _recipes = new();
    private readonly Dictionary<uint, SkillDef> _skills = new();
    private readonly Dictionary<uint, NodeKindDef> _nodes = new();
    private readonly CraftActionDef?[] _actions = new CraftActionDef?[5];

    public IReadOnlyList<RecipeDef> Recipes { get; }
    public IReadOnlyList<SkillDef> Skills { get; }

    public CraftCatalog(IEnumerable<RecipeDef> recipes, IEnumerable<CraftActionDef> actions,
        IEnumerable<SkillDef> skills, IEnumerable<NodeKindDef> nodes)
    {
        var sk = skills.ToList();
        Skills = sk.OrderBy(s =>
        {
            var k = Array.IndexOf(PageOrder, s.Id);
            // Every id missing from PageOrder gets its length, so these skills follow all known
            // skills and then sort by ordinal id.
            return k < 0 ? PageOrder.Length : k;
        }).ThenBy(s => s.Id, StringComparer.Ordinal).ToArray();
        foreach (var s in sk)
        {
            _skills[s.Hash] = s;
        }
        // A recipe whose skill is not among the skills gets index -1 and sorts before all the
        // others.
        Recipes = recipes
            .OrderBy(r => Array.IndexOf(Skills.Select(s => s.Id).ToArray(), r.Skill))
            .ThenBy(r => r.Level).ThenBy(r => r.Kind).ThenBy(r => r.Id, StringComparer.Ordinal).ToArray();
        foreach (var r in Recipes)
        {
            _recipes[r.Hash] = r;
        }
        foreach (var a in actions)
        {
            // Slots are indexed by the action's value, so values must be below 5; a repeated
            // action keeps the last one.
            _actions[(int)a.Action] = a;
        }
        foreach (var n in nodes)
        {
            _nodes[n.Hash] = n;
        }
    }

    /// <summary>The catalog of the shipped content, built on first use.</summary>
    public static CraftCatalog Shipped => s_shipped.Value;

    private static readonly Lazy<CraftCatalog> s_shipped = new(() => new(
        HgContent.Shipped.All<RecipeDef>("crafting"),
        HgContent.Shipped.All<CraftActionDef>("crafting"),
        HgContent.Shipped.All<SkillDef>("skills"),
        HgContent.Shipped.All<NodeKindDef>("skills")));

    public RecipeDef? Recipe(uint hash)
        => _recipes.TryGetValue(hash, out var r) ? r : null;

    public SkillDef? Skill(uint hash)
        => _skills.TryGetValue(hash, out var s) ? s : null;

    public NodeKindDef? Node(uint hash)
        => _nodes.TryGetValue(hash, out var n) ? n : null;

    /// <summary>
    /// The skill ids, in page order, that some node kind trains with <paramref name="item"/> as its tool.
    /// </summary>
    public IReadOnlyList<string> ToolFor(uint item)
        => Skills.Select(s => s.Id)
            .Where(skill => _nodes.Values.Any(n => n.ToolHash == item && n.Skill == skill)).ToArray();

    /// <summary>
    /// A value past the array gives null rather than a throw.
    /// </summary>
    public CraftActionDef? Action(CraftAction a)
        => (int)a < _actions.Length ? _actions[(int)a] : null;

    // Localisation keys: the id with ':' turned into '.'.
    public static string SkillKey(string id) => "skill." + id.Replace(':', '.');
    public static string StationKey(string id) => "station." + id.Replace(':', '.');
    public static string NodeKey(string id) => "node." + id.Replace(':', '.');

    /// <summary>
    /// Standing in a skill: <c>(level, xp into this level, xp needed for the next)</c>, with zeros at
    /// the cap — <see cref="SkillDef.LevelOf"/> gives the level.
    /// </summary>
    public static (int Level, int Into, int Need) Standing(SkillDef skill, int xp)
    {
        // LevelOf must give at least 1, since Xp[lv - 1] is read, and Xp[n] is the xp at which
        // level n + 1 starts. For example, level 2 with Xp [0, 100, 250] and xp 180 gives (2, 80,
        // 150).
        var lv = skill.LevelOf(xp);
        return lv >= skill.Xp.Count
            ? (lv, 0, 0)
            : (lv, xp - skill.Xp[lv - 1], skill.Xp[lv] - skill.Xp[lv - 1]);
    }

    /// <summary>
    /// The forecast for one action — <see cref="CraftRules.Apply"/> run on a throwaway meter at a
    /// nudged grade. Returns progress, finish and the temper change negated.
    /// </summary>
    public static (int In, int Over, int Cost) Forecast(
        CraftActionDef a, CraftCondition c, bool fold, bool steady)
    {
        // A zeroed meter makes the outcome this one action's effect alone.
        var meter = new WorkBars(0, 0, 0, 0, fold, steady);
        var outcome = CraftRules.Apply(ref meter, a, c, CraftRules.GradePerMille(SwingGrade.Good), int.MaxValue);
        // Negated so that an action which lowers temper shows a positive cost.
        return (outcome.Progress, outcome.Finish, -outcome.Temper);
    }
}
