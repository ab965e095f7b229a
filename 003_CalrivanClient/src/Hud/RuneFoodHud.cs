using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Hud.Model;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Ui.Talents.Model;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Hud;

/// <summary>The player's runes, food and the focus bar (50.23). What the player can press reads from this corner: four round
/// buttons in a styled row, the shared food verb, a broken focus bar with its rune-cost ticks, and the small status the server's
/// rules produce — no food left, not enough focus, a buff running out. <see cref="Update"/> only reads the spellbooking
/// prediction and the two replay feeds; the real cooldown and cost checks stay on the server.</summary>
public sealed class RuneFoodHud
{
    private static readonly Color FocusFill = new(0.92f, 0.62f, 0.22f, 1.0f);
    private static readonly Color FocusHi = new(1.00f, 0.82f, 0.48f, 1.0f);

    private readonly INetSimHost _host;
    private readonly Func<IKeyMappingRegistry?> _keys;
    private readonly Func<string, string> _text;
    private readonly FoodBuffClock _buffClock = new();
    private readonly RuneEventFeed _ownFeed = new();
    private ProgressBar _focus = null!;
    private FocusTicks _ticks = null!;
    private RuneButton _rune0 = null!;
    private RuneButton _rune1 = null!;
    private RuneButton _ability2 = null!;
    private RuneButton _ability3 = null!;
    private FoodSlot _food = null!;
    private HBoxContainer _buffs = null!;
    private BuffPill _foodBuff = null!;
    private BuffPill _mendBuff = null!;
    private BuffPill _imbueBuff = null!;

    /// <summary>The one soft line of the row: the fix for whatever the player is standing in, the refusal seconds behind it. A
    /// cap-refused eat and a focus-short press are different lines — one wants butter or fewer charges, the other wants a fuller
    /// wand — and the 1.6 s that keeps either up is what was there before the rule it reports (50.23).</summary>
    private PanelContainer _capPill = null!;
    private Label _capText = null!;
    private int _focusShort;
    private string? _weaponShort;

    public RuneFoodHud(INetSimHost host, Func<IKeyMappingRegistry?> keys, Func<string, string> text)
    {
        _host = host;
        _keys = keys;
        _text = text;
    }

    public int FocusCap { get; private set; } = 100;

    /// <summary>The rune block — the four buttons and the focus bar its costs measure against. Held apart from the rest of the row
    /// because the map's left stack has to find the browser and its arrows relative to this one part and not to a food coin and a
    /// buff pill that have nothing to do with where it is (50.23).</summary>
    public Control FocusRow { get; private set; } = null!;

    /// <summary>The food slot on its own, for the same reason.</summary>
    public Control Food => _food;

    public Control Runes { get; private set; } = null!;
    public Control Buffs => _buffs;
    public Control CapPill => _capPill;
    public RuneButtonView Rune0 { get; private set; }
    public RuneButtonView Rune1 { get; private set; }
    public RuneButtonView Ability2 { get; private set; }
    public RuneButtonView Ability3 { get; private set; }
    public FoodSlotView FoodView { get; private set; }
    public int Focus { get; private set; }

    /// <summary>The PlayerHud bar width: room for the button row and the food slot under the portrait.</summary>
    public void Build(int barWidth)
    {
        _focus = PlayerHud.Bar("Focus", FocusFill, 100, 7, barWidth);
        _focus.AddThemeStyleboxOverride("fill", PlayerHud.Fill(FocusFill, FocusHi, 7));
        // The bar owns the ticks: measured across the same rect, a child added after the signed size does not move it.
        _ticks = new FocusTicks { Name = "Ticks" };
        _ticks.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _focus.AddChild(_ticks);
        FocusRow = PlayerHud.VitalRow("FocusRow", VitalIcon.Kind.Focus, _focus);

        _food = new FoodSlot { Name = "FoodSlot" };

        var runes = new HBoxContainer
        {
            Name = "RuneButtons",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        runes.AddThemeConstantOverride("separation", 10);
        _rune0 = new RuneButton { Name = "Rune1" };
        _rune1 = new RuneButton { Name = "Rune2" };
        _ability2 = new RuneButton { Name = "Ability3" };
        _ability3 = new RuneButton { Name = "Ability4" };
        runes.AddChild(_rune0);
        runes.AddChild(_rune1);
        runes.AddChild(_ability2);
        runes.AddChild(_ability3);
        Runes = runes;

        _buffs = new HBoxContainer
        {
            Name = "Buffs",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        _buffs.AddThemeConstantOverride("separation", 6);
        _foodBuff = new BuffPill("FoodBuff", new Color(0.96f, 0.80f, 0.45f));
        _mendBuff = new BuffPill("MendBuff", new Color(1.00f, 0.64f, 0.28f));
        _imbueBuff = new BuffPill("ImbueBuff", PlayerHud.Cream);
        _buffs.AddChild(_foodBuff);
        _buffs.AddChild(_mendBuff);
        _buffs.AddChild(_imbueBuff);

        _capPill = new PanelContainer
        {
            Name = "FoodCap",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        _capPill.AddThemeStyleboxOverride("panel", PlayerHud.PlateBox(12, 4, 999));
        _capText = new Label { Name = "Text", MouseFilter = Control.MouseFilterEnum.Ignore };
        _capText.AddThemeFontSizeOverride("font_size", 14);
        _capText.AddThemeColorOverride("font_color", PlayerHud.Cream);
        _capPill.AddChild(_capText);
    }

    /// <summary>
    /// Build must run first, because every control field here is assigned only there.
    /// </summary>
    public void Update(bool inWorld)
    {
        long nowMs = _host.NowMs;
        // This is null when the host is not a NetSimHost or has no keys part. Every refusal and
        // shortfall check below then reads as "none".
        var keys = (_host as NetSimHost)?.Part<RuneFoodKeysPart>();
        GameClient? client = _host.Client;
        bool known = inWorld && client is { Welcomed: true };
        FocusRow.Visible = known;
        _food.Visible = known;
        Runes.Visible = known;
        _buffs.Visible = known;
        // Hiding the pill here keeps a refusal from before leaving the world from flashing back on
        // return.
        if (!known)
        {
            _capPill.Visible = false;
            return;
        }

        GameClient safe = client!;
        RuneState r = safe.PredictedRunes;
        // Without stats the rule is handed a cap of 0. FocusCap stays at its default of 100 until
        // the first in-world update.
        FocusCap = RuneFoodRules.FocusCap((uint)(safe.HasStats ? safe.OwnStats.FocusCap : 0));
        // Predicted focus can run past the cap or below zero, so it is clamped before it reaches
        // the bar, the tooltip and StateText.
        Focus = Math.Clamp(r.Focus, 0, FocusCap);
        _focus.MaxValue = FocusCap;
        _focus.Value = Focus;
        _focus.TooltipText = $"{Focus} / {FocusCap}";
        // The keys part's feed is preferred. Only without it does this HUD advance its own feed,
        // once per call.
        RuneEventFeed feed = keys?.Feed ?? Feed(safe, nowMs);

        // The shared rule plugin and the full-HUD row: the toolbar is one widget per bar slot for every mode, and these two are
        // what its advisory boxes read — never a second read of the spellbooking prediction, never the command queue (an enqueued
        // or server ability presses without one).
        Rune0 = Slot(safe, feed, 0, r, nowMs);
        Rune1 = Slot(safe, feed, 1, r, nowMs);
        Ability2 = Slot(safe, feed, 2, r, nowMs);
        Ability3 = Slot(safe, feed, 3, r, nowMs);
        // The ticks are derived from the four views just built, so the Slot calls above must come
        // first.
        _ticks.Set(RuneFoodRules.Ticks(FocusCap, new[] { Rune0, Rune1, Ability2, Ability3 }));
        bool gamepad = ActiveInputTracker.Last == InputDevice.Gamepad;
        IKeyMappingRegistry? mapping = _keys();
        _rune0.Set(Rune0, gamepad ? "RT+X" : KeyName(mapping, "combatAbility1", "1"), _text(Rune0.NameKey));
        _rune1.Set(Rune1, gamepad ? "RT+Y" : KeyName(mapping, "combatAbility2", "2"), _text(Rune1.NameKey));
        _ability2.Set(Ability2, gamepad ? "RT+A" : KeyName(mapping, "combatAbility3", "3"), _text(Ability2.NameKey));
        _ability3.Set(Ability3, gamepad ? "RT+B" : KeyName(mapping, "combatAbility4", "4"), _text(Ability3.NameKey));

        // The eat action is the controller's shoulder and the number it overrides on the keyboard (50.22 / 50.3) — one verb,
        // so the slot, this button and the toast say the same word for the same bag slot.
        int cap = safe.LastFoodState.Cap > 0 ? safe.LastFoodState.Cap : 5;
        FoodView = RuneFoodRules.Food(safe.OwnBag, safe.FoodDefs, safe.FoodLeft, cap);
        _food.Set(FoodView, gamepad ? "X" : KeyName(mapping, "combatEat", "R"), FoodView.HasFood ? _text(FoodView.NameKey) : _text("hud.food.none"));

        // The food buff never had a start the client was shown, its left time only counts down from the first welcome that
        // reported it, and the food-state count rises only when a drink goes through - so a forced increase since the last one
        // is the food toast, and its left time starts the countdown over from the startDrink reply (on the periodic welcome in
        // the same place a pickup does), never the server's full-duration retransmission.
        _buffClock.Update(safe.FoodStateCount, safe.LastFoodState, nowMs);
        int secondsLeft = _buffClock.SecondsLeft(nowMs);
        BuffDef? buff = safe.FoodDefs.Buff(_buffClock.Buff);
        _foodBuff.Set(buff != null && secondsLeft > 0, buff == null ? "" : _text(BuffKey(buff.Id)) + " " + RuneFoodRules.Time(secondsLeft));
        long mendLeftMs = feed.MendLeftMs(safe.Self, nowMs);
        // Adding 999 rounds up to whole seconds, so 1 ms left shows 1 s rather than 0, and 1001 ms
        // shows 2 s.
        _mendBuff.Set(mendLeftMs > 0, _text("hud.buff.mend") + " " + RuneFoodRules.Time((int)((mendLeftMs + 999) / 1000)));
        (RuneDef? imbue, long imbueLeftMs) = feed.ImbueOf(safe.Self, nowMs, safe.RuneDefs);
        // Without an imbue the pill keeps its last tint, but it is hidden on the next line.
        if (imbue != null)
        {
            _imbueBuff.Tint(CastFx.ColourOf(imbue.DamageType));
        }

        _imbueBuff.Set(imbue != null, imbue == null ? "" : _text(ImbueKey(imbue.DamageType)) + " " + RuneFoodRules.Time((int)((imbueLeftMs + 999) / 1000)));

        // The refusal pill outlives the prediction tick the ack went to (50.23): the arbiter refused, and the seconds since are
        // what keep it up — the same 1.6 s the other transient things here run for.
        const int PillMs = 1600;
        // A RefusedAtMs below zero means no refusal, and long.MaxValue keeps the pill hidden. For
        // example, a refusal at 1000 seen at 2500 gives 1500, which is under 1600, so the pill
        // shows.
        long refusedMs = keys is { RefusedAtMs: >= 0 } refused ? nowMs - refused.RefusedAtMs : long.MaxValue;
        _capPill.Visible = refusedMs < PillMs;
        if (_capPill.Visible)
        {
            // keys is non-null here, since the pill is only visible when the pattern above
            // matched.
            _capText.Text = _text(keys!.RefusedForCap ? "hud.food.cap" : "hud.food.empty");
        }

        // The focus reason is the snapped button's, not the press's: the press stood on whatever slot held the cursor and that
        // slot can be off the bar this frame, and the shortfall and the cooldown belong to the same button.
        _focusShort = keys is { AbilitySlot: >= 0 } focus ? RuneFoodRules.FocusShort(BarSlot(focus.AbilitySlot), nowMs - focus.AbilityAtMs) : 0;

        // What the server refused falls back to the same pill last, and never behind a rule the client knew first.
        _weaponShort = keys is { AbilitySlot: >= 0 } weapon ? RuneFoodRules.WeaponShort(BarSlot(weapon.AbilitySlot), nowMs - weapon.AbilityAtMs) : null;
        // The order sets precedence: the focus text overwrites the food refusal text, and the
        // weapon text written after it overwrites both.
        if (_focusShort > 0)
        {
            _capPill.Visible = true;
            // The invariant culture keeps the number's format the same whatever the player's
            // locale.
            _capText.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, _text("hud.focus.short"), _focusShort);
        }
        if (_weaponShort != null)
        {
            _capPill.Visible = true;
            _capText.Text = _text(_weaponShort);
        }
    }

    /// <summary>The toolbar button shown for one bar slot.</summary>
    private RuneButtonView BarSlot(int slot) => slot switch { 0 => Rune0, 1 => Rune1, 2 => Ability2, _ => Ability3 };

    /// <summary>One row button, exercising each <see cref="AbilityKind"/> per <see cref="RuneFoodRules.Button"/>'s contract. A
    /// Talent slot whose node was unlocked after the client loaded the defs shows empty like a legacy or rule-free mask, never
    /// borrowing another ability's button.</summary>
    private static RuneButtonView Slot(GameClient client, RuneEventFeed feed, int slot, in RuneState r, long nowMs)
    {
        AbilityBinding binding = client.ActiveTalents.Bar[slot];
        if (binding.Kind == AbilityKind.Talent)
        {
            (TalentNodeDef Node, int TreeIndex)? located = client.TalentDefs.Node(binding.Value);
            RuneDef? cast = located is { } l ? client.TalentDefs.CastOf(l.Node) : null;
            if (cast is null)
            {
                // A talent with no resolvable cast gets an empty view with no cost and not
                // affordable.
                return new RuneButtonView(slot, 0, "", RuneEffect.Mend, 0, false, 0, 0);
            }

            // The talent's own tree paints the press with its colour: a caster's button is the tree this press SHOWS (the
            // action state - weapon, equipped socketing), spending the point, the ability and the charge. The swatch
            // prototype's button read one future-derived tree the whole time, so the row turns when the player's tree did.
            (long remainingMs, long cooldownMs) = client.TalentCooldown(binding.Value, nowMs);
            // The clamp to at least 1 keeps a running cooldown from rounding down to 0, which
            // would read as ready. For example, 1500 ms left of 6000 gives 250.
            int cooldownPermille = cooldownMs > 0 && remainingMs > 0 ? (int)Math.Clamp(remainingMs * 1000 / cooldownMs, 1, 1000) : 0;
            TalentTreeDef tree = client.TalentDefs.Trees[located!.Value.TreeIndex];
            (RuneDef? imbueRune, long imbueLeft) = cast.Imbues ? feed.ImbueOf(client.Self, nowMs, client.RuneDefs) : (null, 0L);
            // Each buff tick counts as 20 ms, so 150 ticks give 3000 ms. The long multiplication
            // keeps large tick counts from overflowing int.
            long buffMs = cast.BuffTicks * 20L;
            // The button shows a charge only while the live imbue is this cast's rune. Requiring
            // buffMs > 0 also keeps the permille division below from dividing by zero.
            bool charged = imbueRune == cast && buffMs > 0;
            ActionState actions = client.PredictedActions;
            return new RuneButtonView(slot, cast.Hash, TalentText.NameKey(located.Value.Node.Id), cast.Effect, cast.FocusCost, r.Focus >= cast.FocusCost, cooldownPermille, (int)((remainingMs + 999) / 1000))
            {

                // The shown tree casts at the action state only while this specific button keeps that state; otherwise (a held
                // button's stale swing, a socket nobody set, a point that is not here) pressing changes it, and the box says
                // which key — never the equip button the legacy rules print for a legacy socket.
                NeedsKey = tree.CastsWith(located.Value.Node, ref actions) ? null : RuneButtonView.NeedsKeyOf(tree.CastWeaponOf(located.Value.Node)),

                // The cast doubles as a timed need: while its imbue is live the button wears the countdown and the keyed tint
                // — safe to read (CastFx.ColourOf: no claim, may be null) because it is the same feed the pill beside it reads.
                ChargePermille = charged ? (int)Math.Clamp(imbueLeft * 1000 / buffMs, 1, 1000) : 0,
                ChargeSecondsLeft = charged ? (int)((imbueLeft + 999) / 1000) : 0,
                ChargeType = cast.DamageType,
            };
        }

        // A Socket binding names its socket directly. Any other kind falls back to the slot's
        // default socket, and only sockets 0 to 2 are shown.
        int rune = binding.Kind == AbilityKind.RuneSocket ? (int)binding.Value : RuneRules.DefaultSocket(slot);
        if (rune < 0 || rune >= 3 || !client.HasGear)
        {
            return new RuneButtonView(slot, 0, "", RuneEffect.Mend, 0, false, 0, 0);
        }

        ItemSlotEntry weapon = client.OwnGear[(int)RuneRules.WeaponSlot(client.PredictedActions.Weapon)];
        // An empty weapon slot yields no rune def, and Button receives null.
        RuneDef? def = weapon.Count > 0 ? client.RuneDefs.Of(weapon.Rune(rune)) : null;
        return RuneFoodRules.Button(rune, def, r, client.NextTick);
    }

    private RuneEventFeed Feed(GameClient client, long nowMs)
    {
        _ownFeed.Update(client.RuneEvents, client.RuneEventCount, client.RuneDefs, nowMs);
        return _ownFeed;
    }

    /// <summary>The locale key behind a food or drink buff's kind ("buff.drink.herb"). Public for the probe.</summary>
    public static string BuffKey(string id) => "buff." + id.Replace(':', '.');

    /// <summary>
    /// Every damage type other than Fire and Frost falls back to the storm key.
    /// </summary>
    private static string ImbueKey(DamageType type) => type switch
    {
        DamageType.Fire => "hud.buff.imbue_fire",
        DamageType.Frost => "hud.buff.imbue_frost",
        _ => "hud.buff.imbue_storm",
    };

    /// <summary>The mapping's current key label, or the shipped default when nothing maps — a missing action is the product's rule,
    /// and the row never reads empty where one key used to be bound.</summary>
    private static string KeyName(IKeyMappingRegistry? keys, string action, string fallback)
    {
        string? named = keys?.KeyDisplayName(action);
        // An empty display name counts as unmapped, so the row shows the default key instead of a
        // blank.
        return named is { Length: > 0 } ? named : fallback;
    }

    /// <summary>The status the rules produced, for the probe: focus, the ticks, the four buttons, the food slot, the buffs and
    /// the soft line with the refusal kind that put it there (50.23).</summary>
    public string StateText()
    {
        string Slot(RuneButtonView c)
        {
            // The checks run in a fixed order: empty, then ready, then needs a weapon key, then
            // affordable but cooling, and finally grey.
            return c.Empty ? "empty" : $"{(c.Ready ? "ready" : c.NeedsKey != null ? "weapon" : c.Affordable ? "cooling" : "grey")}:{c.Cost}:{c.CooldownPermille}"
                + (c.ChargeSecondsLeft > 0 ? $":charged{c.ChargeSecondsLeft}" : "");
        }
        return $"focus={Focus}/{FocusCap} ticks={string.Join(",", _ticks.Values)} rune1={Slot(Rune0)} rune2={Slot(Rune1)} ability3={Slot(Ability2)} ability4={Slot(Ability3)} "
             + $"food={FoodView.BagSlot}:{FoodView.Count}:{FoodView.Left}/{FoodView.Cap} cap={(_capPill.Visible ? 1 : 0)} "
             + $"need={_focusShort} needs={_weaponShort ?? "-"} buff='{(_foodBuff.Visible ? _foodBuff.Text : "")}' mend={(_mendBuff.Visible ? 1 : 0)} keys={_rune0.Key},{_rune1.Key},{_ability2.Key},{_ability3.Key},{_food.Key} "
             + $"imbue='{(_imbueBuff.Visible ? _imbueBuff.Text : "")}'";
    }
}

/// <summary>The broken bar's cost ticks, each a permille position across the bar — the own control, drawn over the
/// <see cref="ProgressBar"/> rather than overriding its drawing.</summary>
public partial class FocusTicks : Control
{
    private readonly List<int> _values = new();

    public FocusTicks() => MouseFilter = Control.MouseFilterEnum.Ignore;

    public IReadOnlyList<int> Values => _values;

    public void Set(IReadOnlyList<int> values)
    {
        // Update calls this every frame, so an unchanged list returns early and queues no redraw.
        bool same = values.Count == _values.Count;
        for (int i = 0; same && i < values.Count; i++)
        {
            same = values[i] == _values[i];
        }

        if (same)
        {
            return;
        }

        _values.Clear();
        _values.AddRange(values);
        QueueRedraw();
    }

    public override void _Draw()
    {
        foreach (int value in _values)
        {
            // The value is a permille across the bar's width, so 500 on a 200 px bar puts the tick
            // at x = 100. Each tick is 2 px wide, centred on x and inset by 1 px at top and
            // bottom.
            float x = Size.X * value / 1000f;
            DrawRect(new Rect2(x - 1, 1, 2, Size.Y - 2), PlayerHud.Outline);
        }
    }
}
