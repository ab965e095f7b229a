using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft.Model;

/// <summary>
/// A standing crafting bench, and a wolf den you could hunt (#270).
///
/// The bag and the skills are a local mirror, but the rules are NOT
/// re-derived: every step runs through the SAME <see cref="CraftRules"/>
/// over the catalog it is given. <see cref="Deal"/> is a fixed spread, so a
/// test always meets the same conditions.
/// </summary>
public sealed class FakeCraftSource : ICraftSource
{
    private readonly CraftCatalog _catalog;
    private readonly ItemCatalog _items;
    private long _workStart;
    private readonly Dictionary<uint, int> _bag = new();
    private readonly List<SkillXpEntry> _skills = new();

    /// <summary>The NPC the craft test renders through (#270). Fake-only.</summary>
    public const uint RendererNpc = 7;

    /// <summary>
    /// Time moves only when a test sets NowMs; every meter and gauge reads from it.
    /// </summary>
    public long NowMs { get; set; } = 10_000;

    /// <summary>The last reason a step was refused, as a code. "" = none.</summary>
    public string LastReject { get; private set; } = "";

    /// <summary>Materials that count as hunted, so the renderer will hand
    /// them out (#272).</summary>
    public HashSet<uint> Hunted { get; } = new()
    {
        ContentId.Hash("tardale:rootwolf_fang"),
        ContentId.Hash("tardale:rot_elk_antler"),
    };

    public FakeCraftSource(CraftCatalog? catalog = null, ItemCatalog? items = null)
    {
        _catalog = catalog ?? CraftCatalog.Shipped;
        _items = items ?? ItemCatalog.Shipped;

        foreach (var (skill, xp) in new (string, int)[]
            { ("base:woodcutting", 346), ("base:carpentry", 126), ("base:foraging", 216), ("base:cooking", 49) })
        {
            SetXp(skill, xp);
        }

        Give("tardale:birch_plank", 6);
        Give("tardale:pine_resin", 1);
        Give("tardale:birch_log", 8);
        Give("tardale:field_mushroom", 4);
        Give("tardale:hatchet", 1);
        // Starts at the workbench so its recipes can begin without moving the test.
        StationNear = ContentId.Hash("tardale:workbench");
    }

    public bool Ready => true;

    // ── Gathering ──────────────────────────────────────────────────────────

    public WorkMeterPacket? Meter { get; private set; }
    public SwingResultPacket? LastSwing { get; private set; }

    /// <summary>The FRONT-END's prediction for the last swing — what the player
    /// was told, which is the thing #249 is about.</summary>
    public SwingGrade? Predicted { get; private set; }
    public int Swings { get; private set; }
    /// <summary>Where the needle is now. -1 when there is no meter to be over.</summary>
    public int MeterPhaseMs
    {
        get
        {
            var m = Meter;
            return m is { Running: true } ? SwingMeter.PhaseMs(_meterStart, NowMs) : -1;
        }
    }
    private long _meterStart = -1;
    private long _swingCycle = -1;
    private long _workCycle = -1;

    public WorkStepPacket? Step { get; private set; }

    /// <summary>Where the gauge needle is now — -1 outside crafting, so the
    /// view can tell "no gauge" from "gauge at 0".</summary>
    public int WorkPhaseMs
    {
        get
        {
            var s = Step;
            return s is { Outcome: WorkOutcome.Running } ? SwingMeter.PhaseMs(_workStart, NowMs) : -1;
        }
    }
    public long Steps { get; private set; }

    public IReadOnlyList<SkillXpEntry> Skills => _skills;
    public uint StationNear { get; set; }
    public uint NodeNear { get; set; }
    public uint MeterKind { get; private set; }

    public int Rejects { get; private set; }
    public int Abandons { get; private set; }

    public int Held(uint def) => _bag.TryGetValue(def, out var c) ? c : 0;
    public void Give(string item, int count) => _bag[ContentId.Hash(item)] = Held(ContentId.Hash(item)) + count;
    /// <summary>
    /// Take drops the whole stack, not one unit.
    /// </summary>
    public void Take(string item) => _bag.Remove(ContentId.Hash(item));

    /// <summary>
    /// A skill that has no entry, or one at level 0, counts as level 1.
    /// </summary>
    private int LevelOf(uint skill)
    {
        foreach (var s in _skills)
        {
            if (s.Skill == skill)
            {
                return Math.Max(1, (int)s.Level);
            }
        }
        return 1;
    }

    public void SetXp(string skill, int xp)
    {
        var id = ContentId.Hash(skill);
        var level = _catalog.Skill(id)?.LevelOf(xp) ?? 1;
        // There is one entry per skill: the old one is replaced and the new one goes to the end of
        // the list.
        _skills.RemoveAll(s => s.Skill == id);
        _skills.Add(new SkillXpEntry(id, (uint)xp, (byte)level));
    }

    public void StartGather(WorkKind work, string node, int progress = 0)
    {
        MeterKind = ContentId.Hash(node);
        _meterStart = NowMs;
        // Cleared so the new meter does not inherit the last meter's judged cycle and refuse its
        // first swing.
        _swingCycle = -1;
        Meter = new WorkMeterPacket
        {
            Work = work,
            Node = 3,
            StartMs = (uint)_meterStart,
            Progress = (byte)progress,
        };
        LastSwing = null;
    }

    public void StopGather(GatherStop why)
    {
        // Stopping keeps the last meter with Work None and the stop reason, so the view can show
        // why it ended.
        if (Meter is { } m)
        {
            m.Work = WorkKind.None;
            m.Stop = why;
            Meter = m;
        }
        MeterKind = 0;
    }

    public SwingGrade? Swing()
    {
        if (Meter is not { Running: true } m)
        {
            return null;
        }
        var cycle = SwingMeter.CycleOf(_meterStart, NowMs);
        // A repeat in an already-judged cycle returns null and changes nothing, not even Swings or
        // Predicted.
        if (cycle <= _swingCycle)
        {
            return null; // one read per cycle, never more (#249 R2)
        }
        _swingCycle = cycle;

        var grade = SwingMeter.Grade(_meterStart, NowMs);
        Predicted = grade;
        Swings++;
        var sum = m.Progress + SwingMeter.Progress(grade);
        // Progress wraps at 4, one pass only. A meter at 3 hit by a swing worth 2 sums to 5 and is
        // stored as 1, while LastSwing below keeps the unwrapped 5.
        var progress = sum >= 4 ? sum - 4 : sum;
        m.Progress = (byte)progress;
        Meter = m;
        LastSwing = new SwingResultPacket
        {
            Grade = grade,
            Progress = (byte)sum,
            JudgedMs = (uint)NowMs,
        };
        return grade;
    }

    // ── Crafting ───────────────────────────────────────────────────────────

    /// <summary>The deal this fake hands out: a fixed spread, so the craft
    /// test can tell the table is in play.</summary>
    public static readonly CraftCondition[] Deal =
    [
        CraftCondition.Bright,
        CraftCondition.Dull,
        CraftCondition.Even,
        CraftCondition.Hot,
        CraftCondition.Brittle,
    ];

    /// <summary>The property hash_input the craft was started with.</summary>
    public uint StartedProperty { get; private set; }

    public bool Start(uint recipe, int count, uint property = 0)
    {
        var def = _catalog.Recipe(recipe);
        if (def is null)
        {
            return Reject("craft.no-recipe");
        }
        if (StationNear != def.StationHash)
        {
            return Reject("craft.no-station");
        }
        // Workshop mode: a property is only named for a recipe that HAS one,
        // and only a workshop seals with one (#263).
        if (property != 0 && (def.Kind != CraftKind.Work || def.PropertySlot < 0))
        {
            return Reject("craft.no-property");
        }
        var short_input = def.Inputs.Any(x =>
            Held(x.Role == InputRole.Property && property != 0 ? property : x.Item) < x.Count * Math.Max(1, count));
        if (short_input)
        {
            return Reject("craft.no-inputs");
        }

        StartedProperty = property;
        _workStart = NowMs;
        _workCycle = -1;
        // The opening state has no progress, the recipe's full temper and patience, and the first
        // two conditions of Deal as current and next. The batch counter is set only for Batch
        // recipes.
        var s = new WorkState(
            def.Hash, def.Kind, 0,
            0, 0, def.Temper, def.Patience,
            Deal[0], Deal[1],
            false, false,
            _workStart,
            def.Kind == CraftKind.Batch ? count : 0,
            0);
        // A Batch recipe opens in Batch and is driven by BatchStep; every other kind opens in
        // Running and is driven by Act.
        Set(WorkStepPacket.Of(ref s,
            def.Kind == CraftKind.Batch ? WorkOutcome.Batch : WorkOutcome.Running,
            (byte)255, default(SwingGrade), default(FinishBand)));
        return true;
    }

    public bool Act(CraftAction action)
    {
        if (Step is not { Outcome: WorkOutcome.Running } s || _catalog.Recipe(s.Recipe) is not { } def)
        {
            return Reject("craft.not-crafting");
        }
        if (_catalog.Action(action) is not { } a || LevelOf(def.SkillHash) < a.Level)
        {
            return Reject("craft.action-locked");
        }
        if (s.Patience < a.Patience)
        {
            return Reject("craft.no-patience");
        }

        // On the beat, or fumble (#250): a timed action is graded by where the
        // meter stands right now.
        var grade = SwingGrade.Good;
        if (a.Timed)
        {
            var cycle = SwingMeter.CycleOf(_workStart, NowMs);
            // Start resets _workCycle to -1, so the first timed action of a craft is never too
            // soon.
            if (cycle <= _workCycle)
            {
                return Reject("craft.too-soon");
            }
            _workCycle = cycle; // one swing per cycle, never more (#247)
            grade = SwingMeter.Grade(_workStart, NowMs);
        }

        // Flags bit 1 carries fold and bit 2 carries steady back into the bars.
        var bars = new WorkBars(s.Progress, s.Finish, s.Temper, s.Patience, (s.Flags & 1) != 0, (s.Flags & 2) != 0);
        var after = CraftRules.Apply(ref bars, a, s.Condition, CraftRules.GradePerMille(grade), def.Temper);
        var step = s.Step + 1;
        var outcome = CraftRules.OutcomeOf(ref after, def, step);

        var next = new WorkState(
            def.Hash, def.Kind, step,
            after.Progress, after.Finish, after.Temper, after.Patience,
            s.Next, Deal[(step + 1) % Deal.Length],
            after.Fold, after.Steady,
            _workStart, 0, 0);

        if (outcome == WorkOutcome.Done)
        {
            // Inputs leave the bag only when the craft completes; earlier steps cost nothing here.
            // A forged input is taken from the property the craft was started with.
            foreach (var x in def.Inputs)
            {
                var key = x.Role == InputRole.Property && StartedProperty != 0
                    ? StartedProperty
                    : x.Item;
                _bag[key] = Held(key) - x.Count;
            }
            _bag[def.OutputHash] = Held(def.OutputHash) + def.OutputCount;
        }

        Set(WorkStepPacket.Of(ref next, outcome, (byte)action,
            grade, def.BandOf(after.Finish)));
        return true;
    }

    public bool Abandon()
    {
        if (Step is not { Outcome: WorkOutcome.Running or WorkOutcome.Batch } p)
        {
            return Reject("craft.not-crafting");
        }
        Abandons++;
        // A step already taken costs the inputs a ruin loses — that is the
        // risk of starting (#263).
        if (p.Outcome == WorkOutcome.Running && p.Step > 0 && _catalog.Recipe(p.Recipe) is { } def)
        {
            foreach (var x in def.Inputs)
            {
                if (x.Role == InputRole.Base)
                {
                    _bag[x.Item] = Held(x.Item) - x.Count;
                }
            }
            Set(p with { Outcome = WorkOutcome.Cracked });
            return true;
        }
        Set(p with { Outcome = WorkOutcome.Stopped });
        return true;
    }

    public IReadOnlyList<BagStack> Bag
    {
        get
        {
            // One stack per unique instance (#283). A grant of a kind that is
            // not unique is NOT an instance (ItemId 0) and coalesces.
            var uniques = new List<BagStack>();
            // Slot numbers are positions in this freshly built list, so they follow the
            // dictionary's order and can shift after the bag changes. Render and Salvage rebuild
            // the list before reading a slot. Counts at or below zero are hidden.
            foreach (var (def, count) in _bag)
            {
                if (count <= 0)
                {
                    continue;
                }
                var unique = _items.TryGet(def, out var it) && it.IsUnique;
                for (var i = 0; i < (unique ? count : 1); i++)
                {
                    // A unique item is split into one stack per unit, with ItemId 1000 plus its
                    // slot. Two unique hatchets at slots 1 and 2 get ids 1001 and 1002. These ids
                    // are rebuilt on every read.
                    uniques.Add(new BagStack(uniques.Count, def, unique ? 1 : count,
                        unique ? 1000L + uniques.Count : 0, false));
                }
            }
            return uniques;
        }
    }

    public bool IsHunted(uint part) => Hunted.Contains(part);

    // ── Rendering (#270) ──────────────────────────────────────────────────

    public int Renders { get; private set; }

    /// <summary>Three of one hunted-grade material for one of another of the
    /// same tier, at the renderer NPC. Only a hunted material is handed out.</summary>
    public bool Render(uint npc, int slot, uint give, uint want)
    {
        if (npc != RendererNpc)
        {
            return Reject("craft.not-renderer");
        }
        var b = Bag;
        if (slot < 0 || slot >= b.Count || give == want)
        {
            return Reject("craft.bad-render");
        }
        var stack = b[slot];
        // Only a coalesced, non-unique stack of at least 3 can be rendered.
        if (stack.Def != give || stack.ItemId != 0 || stack.Count < 3)
        {
            return Reject("craft.bad-render");
        }
        if (!_items.TryGet(give, out var from) || !_items.TryGet(want, out var to)
            || from.Grade != MaterialGrade.Rare || to.Grade != MaterialGrade.Rare
            || from.PartTier != to.PartTier)
        {
            return Reject("craft.bad-render");
        }
        if (!Hunted.Contains(want))
        {
            return Reject("craft.not-hunted");
        }
        // Three are given for one received.
        _bag[give] = Held(give) - 3;
        _bag[want] = Held(want) + 1;
        Renders++;
        return true;
    }

    // ── Salvage (#286) ────────────────────────────────────────────────────

    public int Salvages { get; private set; }

    public bool Salvage(int slot, long itemId)
    {
        var b = Bag;
        // Salvage needs a unique instance whose id matches the one the caller saw. A slot that
        // shifted since then is refused rather than salvaging a different item.
        if (slot < 0 || slot >= b.Count || b[slot] is not { ItemId: var id and not 0, Def: var def }
            || id == 0 || id != itemId
            || PartRules.SalvageRecipe(_catalog.Recipes, def) is not { } def_)
        {
            return Reject("craft.no-salvage");
        }

        if (StationNear != def_.StationHash)
        {
            return Reject("craft.no-station");
        }

        // One unit of the instance is removed before its returns are added.
        _bag[def] = Held(def) - 1;
        foreach (var (item, count) in PartRules.SalvageReturns(def_))
        {
            _bag[item] = Held(item) + count;
        }
        Salvages++;
        return true;
    }

    public void BatchStep()
    {
        if (Step is not { Outcome: WorkOutcome.Batch } s || _catalog.Recipe(s.Recipe) is not { } def)
        {
            return;
        }
        // Each call finishes one unit of the batch, taking inputs for one and adding output for
        // one. A batch of 3 steps Batch, Batch, then Done. Outside Batch nothing happens.
        foreach (var x in def.Inputs)
        {
            _bag[x.Item] = Held(x.Item) - x.Count;
        }
        _bag[def.OutputHash] = Held(def.OutputHash) + def.OutputCount;
        var left = s.BatchLeft - 1;
        Set(s with
        {
            BatchLeft = (byte)Math.Max(0, left),
            Outcome = left > 0 ? WorkOutcome.Batch : WorkOutcome.Done,
        });
    }

    /// <summary>
    /// Steps rises on every packet, so the view can tell a new step from a repeat of the same
    /// value.
    /// </summary>
    private void Set(WorkStepPacket p)
    {
        Step = p;
        Steps++;
    }

    /// <summary>
    /// Every refusal records the code and returns false, so callers can return Reject(...)
    /// directly.
    /// </summary>
    private bool Reject(string code)
    {
        LastReject = code;
        Rejects++;
        return false;
    }
}
