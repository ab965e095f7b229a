using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.UiShell.Dialogs;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using WinSettings = Calrivan.Client.UiShell.Contracts.WindowSettings;

namespace Calrivan.Client.Ui.Craft;

// The HUD's one timed puzzle. It reads the shared step and shows the condition now and next, the
// meters, and one card per action. The choice lives on gamepad buttons and the "1"-"5" keys, which
// face the cards in the same order.
//
// The ring is a READING here, never an input: it shows the swing's timing and flashes the grade of a
// timed press.
//
// Leaving a running sit abandons it at the station (after a confirm once there is something to lose);
// once the sit is over, leaving just closes the window.
public partial class WorkWindow : WindowContent
{
    // ─── The coach ──────────────────────────────────────────────────────────────────────────────────
    //
    // A first sit reads as a lesson: one banner walks the strike → draw → quench → finish lesson over
    // the puzzle, in the device's own glyphs, for as long as the chapter is open. Opt out with Hints;
    // finishing or breaking the first sit spends the chapter.
    private bool _coachDone;
    /// <summary>
    /// These four arrays and Actions share one index, the CraftAction value: index i is card i, pad
    /// button i and key i. The cast in ActionRow, the lookup in _Input and the glyph in ActionText
    /// all depend on that, so reordering one array without the others moves a button onto a
    /// different action.
    /// </summary>
    public static readonly JoyButton[] PadButtons = [JoyButton.A, JoyButton.X, JoyButton.Y, JoyButton.B, JoyButton.RightShoulder];
    public static readonly string[] PadNames = ["A", "X", "Y", "B", "RB"];
    public static readonly string[] KeyNames = ["1", "2", "3", "4", "5"];
    public static readonly Key[] Keys = [Key.Key1, Key.Key2, Key.Key3, Key.Key4, Key.Key5];

    // Which prompt the banner speaks, or null once the sit is not running: strike at the first step,
    // draw at the second, quench while strength is low and quenching is open, then the next-step
    // prompt at the third step and the finish prompt after it. Static so the lesson is the same
    // everywhere it is asked.
    public static string CoachKey(int step, bool running, int strengthPips, bool canQuench) =>
        !running ? null
        : step == 0 ? "ui.work.coach_strike"
        : step == 1 ? "ui.work.coach_draw"
        : strengthPips <= 2 && canQuench ? "ui.work.coach_quench"
        : step != 2 ? "ui.work.coach_finish"
        : "ui.work.coach_next";

    /// <summary>
    /// Without a settings store, the coach runs until the first sit ends, and that is remembered
    /// only for this window. With a store it needs Hints on and the chapter unseen.
    /// </summary>
    private bool CoachOn => !_coachDone && (_settings == null
                            || GameSettings.Onboarding(_settings.Current) is { Hints: true } onboarding
                               && !onboarding.HasSeen("tutorial.work"));

    private void SyncCoach(in WorkStepPacket s, int strengthPips, bool canQuench)
    {
        // Coach and goal share one slot: whenever no coach prompt applies, the goal line shows
        // instead.
        var key = CoachOn ? CoachKey(s.Step, s.Outcome == WorkOutcome.Running, strengthPips, canQuench) : null;
        _coach.Visible = key != null;
        _goal.Visible = key == null;
        if (key == null) return;
        // No active-input service counts as a gamepad. Only the first three glyphs are passed, in
        // card order, for the lesson's three named moves.
        var names = _input?.Device is null or InputDevice.Gamepad ? PadNames : KeyNames;
        _coach.Text = _text.Get(key, names[0], names[1], names[2]);
        TintCoach();
    }

    // The banner wears the theme's attention token, so it reads as a mark in the work and not a
    // second annotation.
    private void TintCoach()
    {
        if (HasThemeColor("attention", "Tokens"))
            _coach.AddThemeColorOverride("font_color", GetThemeColor("attention", "Tokens"));
    }

    public override void _EnterTree() => TintCoach();

    // The first sit is done when its outcome is on the books: the item came out, or the work came
    // apart. A step that merely advances the sit keeps the chapter open.
    private void FinishCoach()
    {
        // This guard makes the chapter spend only once per window, and never when hints are off or
        // the chapter was already seen. That is also why "tutorial.work" is not appended twice.
        if (!CoachOn) return;
        _coachDone = true;
        _coach.Visible = false;
        _goal.Visible = true;
        if (_settings == null) return;
        // Seen is copied into a new list, so the record's current list is not added to in place.
        _settings.Update(u => u.With(GameSettings.Onboarding(u) with
        {
            Seen = new List<string>(GameSettings.Onboarding(u).Seen) { "tutorial.work" }
        }));
        _settings.Save();
    }

    // ─── State ──────────────────────────────────────────────────────────────────────────────────────

    private const int PipValue = 10;
    private const int LabelWidth = 96;

    private readonly ICraftSource _source;
    private readonly CraftCatalog _catalog;
    private readonly ILocalizer _text;
    private readonly WindowController _windows;
    private readonly IActiveInput _input;
    private readonly ItemCatalog _items;
    private readonly Label _sub = new() { Name = "Sub", ThemeTypeVariation = "Heading" };
    private readonly Label _goal = Note("Goal");
    private readonly Label _coach = Coach();
    private readonly ISettingsStore _settings;
    private readonly Label _nowName = new() { Name = "NowName", ThemeTypeVariation = "Heading", HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Label _nowNote = Note("NowNote");
    private readonly Label _nextName = new() { Name = "NextName", ThemeTypeVariation = "Heading", HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Label _nextNote = Note("NextNote");
    private readonly MeterRing _ring = new(46f);
    private readonly ProgressBar _progress = Bar("Progress");
    private readonly Label _progressText = new() { Name = "ProgressText", HorizontalAlignment = HorizontalAlignment.Right };
    private readonly ProgressBar _finish = Bar("Finish");
    private readonly Label _finishText = new() { Name = "FinishText", HorizontalAlignment = HorizontalAlignment.Right };
    private readonly Label _bands = new() { Name = "Bands" };
    private readonly PipRow _temper = new("Temper", new Color(0.86f, 0.55f, 0.3f, 1f));
    private readonly PipRow _patience = new("Patience", new Color(0.45f, 0.7f, 0.85f, 1f));
    private readonly Label _temperText = new() { Name = "TemperText", HorizontalAlignment = HorizontalAlignment.Right };
    private readonly Label _patienceText = new() { Name = "PatienceText", HorizontalAlignment = HorizontalAlignment.Right };
    private readonly Label _inputs = Note("Inputs");
    private readonly Label _status = Note("Status");
    private readonly Label _hint = Note("Hint");
    private readonly Control _puzzle = new VBoxContainer { Name = "Puzzle" };
    private readonly Control _batch = new VBoxContainer { Name = "Batch" };
    private readonly Label _batchText = new() { Name = "BatchText", ThemeTypeVariation = "Heading" };
    private readonly ProgressBar _batchBar = Bar("BatchBar");
    private readonly HBoxContainer _actionRow = new() { Name = "ActionRow", Alignment = BoxContainer.AlignmentMode.Center };
    /// <summary>
    /// Starts at -1 so that the first Sync records the current counter without treating a step
    /// already on the source as fresh news.
    /// </summary>
    private long _seenSteps = -1;
    private float _batchClock;
    private int _flashes;

    public WorkWindow(ICraftSource source, ILocalizer text, WindowController windows,
        IActiveInput input = null, CraftCatalog catalog = null, ItemCatalog items = null, ISettingsStore settings = null)
    {
        _source = source;
        _settings = settings;
        _text = text;
        _windows = windows;
        _input = input;
        _catalog = catalog ?? CraftCatalog.Shipped;
        _items = items ?? ItemCatalog.Shipped;
        Name = nameof(WorkWindow);
        WindowTag = "work";
        Dockable = false;
        CanPin = false;

        var column = new VBoxContainer { Name = "Column" };
        column.AddThemeConstantOverride("separation", 10);
        AddChild(column);
        column.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        column.AddChild(_sub);
        column.AddChild(_goal);
        column.AddChild(_coach);
        column.AddChild(Puzzle());
        column.AddChild(BatchPane());
        column.AddChild(ActionRow());
        column.AddChild(_inputs);
        column.AddChild(_status);

        var foot = new HBoxContainer { Name = "Foot" };
        _hint.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        foot.AddChild(_hint);
        Leave = new Button { Name = "Leave", ThemeTypeVariation = "SecondaryButton", Text = text.Get("ui.work.leave") };
        Leave.Pressed += AskLeave;
        foot.AddChild(Leave);
        column.AddChild(foot);

        ShowHint();
        if (_input != null) _input.Changed += DeviceChanged;
        // The window's minimum size follows the column, which grows as text wraps or panes appear.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
        Sync();
    }

    // ─── Wiring ─────────────────────────────────────────────────────────────────────────────────────

    public Button[] Actions { get; } = new Button[5];
    public Button Leave { get; }
    public ConfirmDialog PendingConfirm { get; private set; }
    public MeterRing Ring => _ring;

    // ─── The window's shape ─────────────────────────────────────────────────────────────────────────

    public override WinSettings Settings => WindowFit.ContentSized(base.Settings);

    public override string Title
    {
        get
        {
            // Falls back to the generic title when there is no step or the recipe is unknown.
            if (_source.Step is not { } s || _catalog.Recipe(s.Recipe) is not { } r) return _text.Get("ui.work.title");
            return Capital(_text.Get(CraftCatalog.StationKey(r.Station)));
        }
    }

    /// <summary>
    /// An empty string is returned unchanged, because s[0] would throw on it.
    /// </summary>
    private static string Capital(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // ─── Construction ───────────────────────────────────────────────────────────────────────────────

    private static Label Note(string name) => new()
    { Name = name, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 0) };

    private static Label Coach()
    {
        var l = Note("Coach");
        l.Visible = false;
        return l;
    }

    private static ProgressBar Bar(string name) => new()
    { Name = name, MinValue = 0, MaxValue = 100, ShowPercentage = false, CustomMinimumSize = new Vector2(200, 12), MouseFilter = Control.MouseFilterEnum.Ignore };

    private Control Puzzle()
    {
        var column = (VBoxContainer)_puzzle;
        column.AddThemeConstantOverride("separation", 6);
        column.AddChild(ConditionLine("Now", "ui.work.this_step", _nowName, _nowNote));
        column.AddChild(ConditionLine("Next", "ui.work.next_step", _nextName, _nextNote));

        // The meters sit beside their words on a grid, so the readings line up no matter how long
        // each word is in either language.
        var grid = new GridContainer { Name = "Bars" };
        // Three columns: word, meter, value. Each BarRow adds exactly three children, and the
        // bands row pads with two empty cells so the rows after it stay aligned.
        grid.Columns = 3;
        grid.AddThemeConstantOverride("h_separation", 10);
        grid.AddThemeConstantOverride("v_separation", 4);

        BarRow(grid, "ui.work.progress", _progress, _progressText);
        BarRow(grid, "ui.work.finish", _finish, _finishText);

        // The bands line sits under the finish bar, with empty cells in the label and value columns.
        grid.AddChild(new Control());
        grid.AddChild(_bands);
        grid.AddChild(new Control());

        BarRow(grid, "ui.work.temper", _temper, _temperText);
        BarRow(grid, "ui.work.patience", _patience, _patienceText);

        column.AddChild(grid);
        return _puzzle;
    }

    // One line of the puzzle's leading block: a chapter word, the condition's name, and what it means
    // for the next move. The two lines share the label width so the names start together.
    private Control ConditionLine(string name, string headKey, Label title, Label note)
    {
        var line = new HBoxContainer { Name = name };
        line.AddThemeConstantOverride("separation", 6);
        line.AddChild(new Label { Text = _text.Get(headKey), ThemeTypeVariation = "Kicker",
            CustomMinimumSize = new Vector2(LabelWidth, 0) });
        title.ThemeTypeVariation = "Heading";
        title.HorizontalAlignment = HorizontalAlignment.Left;
        line.AddChild(title);
        note.HorizontalAlignment = HorizontalAlignment.Left;
        note.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        note.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        line.AddChild(note);
        return line;
    }

    private void BarRow(GridContainer grid, string key, Control meter, Label value)
    {
        grid.AddChild(new Label { Text = _text.Get(key), CustomMinimumSize = new Vector2(LabelWidth, 0) });
        meter.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        meter.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        grid.AddChild(meter);
        // The value column keeps a fixed minimum width so readings such as "130 / 120" do not
        // shift the meters.
        value.CustomMinimumSize = new Vector2(80, 0);
        grid.AddChild(value);
    }

    // One sitting of a batch recipe: no condition and no bars, because there is no quality to draw.
    // What is left is the count and how the sitting is going.
    private Control BatchPane()
    {
        _batch.AddChild(_batchText);
        _batchBar.CustomMinimumSize = new Vector2(480, 14);
        _batchBar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _batch.AddChild(_batchBar);
        return _batch;
    }

    // The ring sits beside the cards: strike and draw on the main row, the helpers on a row below.
    private Control ActionRow()
    {
        var row = _actionRow;
        row.AddThemeConstantOverride("separation", 12);

        var ringBox = new CenterContainer { Name = "RingBox", CustomMinimumSize = new Vector2(110, 110) };
        ringBox.AddChild(_ring);
        row.AddChild(ringBox);
        var cards = new VBoxContainer { Name = "Cards" };
        cards.AddThemeConstantOverride("separation", 6);
        var main = new HBoxContainer { Name = "Main" };
        main.AddThemeConstantOverride("separation", 8);
        var helpers = new HBoxContainer { Name = "Helpers" };
        helpers.AddThemeConstantOverride("separation", 8);
        for (var i = 0; i < Actions.Length; i++)
        {
            var action = (CraftAction)i;
            var primary = action is CraftAction.Strike or CraftAction.Draw;
            var button = new Button
            {
                Name = $"Act_{action.ToString().ToLowerInvariant()}",
                CustomMinimumSize = primary ? new Vector2(200, 64) : new Vector2(130, 56),
                FocusMode = Control.FocusModeEnum.None,
                ThemeTypeVariation = "SecondaryButton",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            button.Pressed += () => Press(action);
            Actions[i] = button;
            (primary ? main : helpers).AddChild(button);
        }
        cards.AddChild(main);
        cards.AddChild(new Label { Name = "HelpersHead", Text = _text.Get("ui.work.helpers"), ThemeTypeVariation = "Kicker" });
        cards.AddChild(helpers);
        row.AddChild(cards);
        return row;
    }

    // ─── The window's own behaviour ─────────────────────────────────────────────────────────────────

    public override void OnShown()
    {
        base.OnShown();
        // Deferred so the grab happens after the show has finished this frame.
        Leave.CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void OnClosed()
    {
        // Closing the window also closes an open confirm, so no answer arrives for a closed
        // window. The device handler is detached to match the subscription in the constructor.
        PendingConfirm?.Frame?.Close();
        if (_input != null) _input.Changed -= DeviceChanged;
        base.OnClosed();
    }

    public override void _Input(InputEvent @event)
    {
        // Keys and buttons are ignored while hidden, while a confirm is open (the dialog answers
        // them), or when another window is foremost.
        if (!IsVisibleInTree() || PendingConfirm != null || (_windows != null && _windows.Foremost?.Content.Root != this)) return;
        // Escape always means leave, and B does too unless the card it faces is open. The check for
        // them comes before the card lookup. Echo is excluded so a held key does not repeat the request.
        if ((@event is InputEventJoypadButton { Pressed: true } j && j.ButtonIndex == JoyButton.B
             && Array.IndexOf(PadButtons, JoyButton.B) is var bi
             && (bi < 0 || Actions[bi] is not { Disabled: false, Visible: true }))
            || (@event is InputEventKey { Pressed: true, Echo: false } k && k.Keycode == Key.Escape))
        {
            GetViewport().SetInputAsHandled();
            AskLeave();
            return;
        }
        if (!(@event is InputEventJoypadButton b && b.Pressed
              || @event is InputEventKey { Pressed: true, Echo: false } key))
            return;
        var index = @event is InputEventJoypadButton pj
            ? Array.IndexOf(PadButtons, pj.ButtonIndex)
            : Array.IndexOf(Keys, ((InputEventKey)@event).Keycode);
        // Unmapped input is left unhandled so other handlers still receive it.
        if (index < 0) return;
        // Marked as handled even if Press then refuses, so a mapped key never falls through to
        // another control.
        GetViewport().SetInputAsHandled();
        Press((CraftAction)index);
    }

    public override void _Process(double delta)
    {
        if (_source.Steps != _seenSteps) Sync();
        var phase = _source.WorkPhaseMs;
        _ring.SetPhase(phase);
        if (_source.Step is { Outcome: WorkOutcome.Batch } s
            && _catalog.Recipe(s.Recipe) is { BatchMs: > 0 } batch)
        {
            // The small clock advances the current fill, then waits for the next sitting fact.
            _batchClock += (float)delta;
            // The fill is elapsed time over BatchMs. With BatchMs 2000 and 0.5 s elapsed, 100 ×
            // 0.5 × 1000 / 2000 = 25. Past BatchMs it holds at 100 until SyncBatch resets the
            // clock on the next fact.
            _batchBar.Value = Mathf.Clamp(100f * _batchClock * 1000f / batch.BatchMs, 0, 100);
        }
    }

    /// <summary>Presses an action, if the sit is running and its card is shown and open.</summary>
    public void Press(CraftAction action)
    {
        // A card hidden by level or closed for patience cannot be pressed by key either, because
        // the same state gates both.
        if (_source.Step is not { Outcome: WorkOutcome.Running } || Actions[(int)action] is not { Disabled: false, Visible: true }) return;
        // A rejection with an empty reason leaves the status line unchanged.
        if (!_source.Act(action) && _source.LastReject.Length > 0)
            ShowStatus(_text.Get(_source.LastReject), "bad");
    }

    // ─── Behaviour ──────────────────────────────────────────────────────────────────────────────────

    private void AskLeave()
    {
        // With no step, or after the sit has ended, leaving only closes the window.
        if (_source.Step is not { } s || s.Outcome != WorkOutcome.Running && s.Outcome != WorkOutcome.Batch)
        {
            Frame?.Close();
            return;
        }
        // At the first step, or in a batch, there is nothing to lose: leaving abandons at once.
        if (s.Step == 0 || s.Outcome == WorkOutcome.Batch || _windows == null)
        {
            _source.Abandon();
            return;
        }
        var dialog = new ConfirmDialog(_text, "ui.work.leave_title", _text.Get("ui.work.leave_body", LostText(s)),
            "ui.work.leave", "ui.cancel");
        dialog.Answered += yes =>
        {
            // Cleared first so _Input accepts keys again. Focus returns to Leave only if the
            // window is still in the tree.
            PendingConfirm = null;
            if (yes) _source.Abandon();
            if (IsInsideTree()) Leave.CallDeferred(Control.MethodName.GrabFocus);
        };
        PendingConfirm = dialog;
        _windows.SpawnContent(dialog);
    }

    // What a broken sit costs: the recipe's base inputs.
    private string LostText(in WorkStepPacket s)
    {
        if (_catalog.Recipe(s.Recipe) is not { } r) return "";
        return string.Join(", ", r.Inputs.Where(x => x.Role == InputRole.Base)
            .Select(x => _text.Get(_items.NameKeyOf(x.Item))));
    }

    private void Sync()
    {
        // Only a change in the step counter since an earlier Sync counts as renewed. The first
        // Sync (from -1) and a re-Sync after a device change therefore never replay an outcome,
        // flash the ring again or spend the coach chapter.
        var renewed = _source.Steps != _seenSteps && _seenSteps >= 0;
        _seenSteps = _source.Steps;
        // With no step or an unknown recipe, every card is closed and the other readings keep
        // their last text.
        if (_source.Step is not { } s || _catalog.Recipe(s.Recipe) is not { } r)
        {
            _sub.Text = _text.Get("ui.work.none");
            foreach (var b in Actions) b.Disabled = true;
            return;
        }
        var name = _text.Get(_items.NameKeyOf(r.OutputHash));
        var batch = r.Kind == CraftKind.Batch;
        _puzzle.Visible = !batch;
        _batch.Visible = batch;
        _actionRow.Visible = !batch;
        _sub.Text = batch ? _text.Get("ui.work.batch_sub", name) : _text.Get("ui.work.sub", name, s.Step + 1);
        // In work mode, SyncCoach decides the goal's visibility instead.
        if (batch) _goal.Visible = false;
        _goal.Text = _text.Get("ui.work.goal");
        _inputs.Text = _text.Get("ui.work.inputs",
            string.Join(", ", r.Inputs.Select(x => _text.Get(_items.NameKeyOf(x.Item)) + " x" + x.Count.ToString(CultureInfo.InvariantCulture) + RoleText(x.Role))));
        // Must come after _actionRow.Visible is set above, because the hint picks its text from
        // it.
        ShowHint();
        if (batch) SyncBatch(s, name);
        else SyncWork(s, r);
        if (renewed) ShowOutcome(s, r, name);
    }

    private void SyncWork(in WorkStepPacket s, RecipeDef r)
    {
        var running = s.Outcome == WorkOutcome.Running;
        _nowName.Text = _text.Get(ConditionKey(s.Condition));
        _nowNote.Text = _text.Get(ConditionKey(s.Condition) + "_note");
        _nextName.Text = _text.Get(ConditionKey(s.Next));
        _nextNote.Text = _text.Get(ConditionKey(s.Next) + "_note");

        // Progress races the recipe's target; the finish bar climbs to the Masterwork line, and its
        // value names the band reached so far.
        _progress.MaxValue = r.Target;
        // The bar is capped at the target while the text shows the raw figure, which may exceed
        // it.
        _progress.Value = Math.Min(s.Progress, r.Target);
        _progressText.Text = $"{s.Progress} / {r.Target}";
        _finish.MaxValue = r.MasterworkAt;
        _finish.Value = Math.Min(s.Finish, r.MasterworkAt);
        _finishText.Text = _text.Get(BandKey(r.BandOf(s.Finish)));
        _bands.Text = _text.Get("ui.work.bands", r.FineAt, r.MasterworkAt);

        // Temper and patience are pips, PipValue points to a pip.
        var temperPips = (r.Temper + PipValue - 1) / PipValue;
        // Strength rounds up, so any temper left shows at least one pip (1 → 1, 20 → 2). A
        // negative temper counts as 0. The coach's "≤ 2" test reads these pips, which means temper
        // at or below 20.
        var strength = (Math.Max(0, (int)s.Temper) + PipValue - 1) / PipValue;
        _temper.Set(strength, temperPips);
        _temperText.Text = _text.Get("ui.work.of", strength, temperPips);
        var patiencePips = (r.Patience + PipValue - 1) / PipValue;
        // Patience rounds down: 19 points reads as 1 pip.
        var patience = s.Patience / PipValue;
        _patience.Set(patience, patiencePips);
        _patienceText.Text = _text.Get("ui.work.of", patience, patiencePips);

        // Bit 1 is passed to the forecast as fold and bit 2 as steady.
        var fold = (s.Flags & 1) != 0;
        var steady = (s.Flags & 2) != 0;

        // The player's level in the recipe's skill decides which cards are shown.
        uint skill = r.SkillHash;
        // The level is floored at 1.
        var lvl = Math.Max(1, (int)_source.Skills.FirstOrDefault(x => x.Skill == skill).Level);

        // Each card explains its gain, then what it costs; a card the patience cannot pay is closed.
        for (var i = 0; i < Actions.Length; i++)
        {
            var b = Actions[i];
            var def = _catalog.Action((CraftAction)i);
            // A card the catalog does not define is closed, and its text and visibility are left
            // as they were.
            if (def == null) { b.Disabled = true; continue; }
            b.Visible = lvl >= def.Level;
            b.Text = ActionText(def, s.Condition, fold, steady);
            b.Disabled = !running || s.Patience < def.Patience;
            // The first card wears the default, more prominent button style while the sit runs.
            b.ThemeTypeVariation = (i == 0 && running) ? "" : "SecondaryButton";
        }

        _ring.Visible = running;

        // The coach only suggests quenching while that card is shown and affordable.
        var quenchDef = _catalog.Action(CraftAction.Quench);
        // Mirrors the card's own rules: shown at this level and affordable. SyncCoach handles the
        // running check.
        var quenchReady = quenchDef != null && lvl >= quenchDef.Level && s.Patience >= quenchDef.Patience;

        SyncCoach(s, strength, quenchReady);
    }

    private void SyncBatch(in WorkStepPacket s, string name)
    {
        // A batch has no per-sitting choices: every card is closed here.
        foreach (var b in Actions) b.Disabled = true;
        // The fill restarts on every batch fact.
        _batchClock = 0;
        _batchBar.Value = 0;
        _batchText.Text = s.Outcome == WorkOutcome.Batch
            ? _text.Get("ui.work.batch_left", name, s.BatchLeft)
            : _text.Get("ui.work.batch_done", name);
        Leave.Text = _text.Get(s.Outcome == WorkOutcome.Batch ? "ui.work.stop" : "ui.work.close");
    }

    // A decision card: the key glyph and the action's name, what the choice gains, then what it costs.
    // The glyph leads so the card and the keycap agree on sight.
    private string ActionText(CraftActionDef a, CraftCondition c, bool fold, bool steady)
    {
        var (must, good, temperCost) = CraftCatalog.Forecast(a, c, fold, steady);
        var names = _input?.Device is null or InputDevice.Gamepad ? PadNames : KeyNames;
        var glyph = names[(int)a.Action];
        var head = $"{glyph}  {_text.Get("craft.action." + a.Action.ToString().ToLowerInvariant())}";
        var gain = a.Action switch
        {
            CraftAction.Strike => _text.Get("ui.work.gain_progress", must),
            CraftAction.Draw => _text.Get("ui.work.gain_finish", good),
            CraftAction.Quench => _text.Get("ui.work.gain_temper", -temperCost / PipValue),
            CraftAction.Fold => _text.Get("ui.work.fold_gain"),
            _ => _text.Get("ui.work.steady_gain")
        };
        // A patience cost takes precedence over a temper cost. A temper cost rounds up to whole
        // pips, so 15 reads 2.
        var cost = a.Patience > 0
            ? _text.Get("ui.work.cost_patience", a.Patience / PipValue)
            : (temperCost > 0
                ? _text.Get("ui.work.cost_temper", (temperCost + PipValue - 1) / PipValue)
                : _text.Get("ui.work.cost_step"));
        return head + "\n" + gain + "\n" + cost;
    }

    // ─── Feedback ───────────────────────────────────────────────────────────────────────────────────

    private void ShowOutcome(in WorkStepPacket s, RecipeDef r, string name)
    {
        switch (s.Outcome)
        {
            case WorkOutcome.Done:
                // Only a work recipe spends the coach chapter. A batch never does.
                if (r.Kind == CraftKind.Work) FinishCoach();
                ShowStatus(_text.Get("ui.work.done", name, r.OutputCount, _text.Get(BandKey(s.Band))), "good");
                Leave.Text = _text.Get("ui.work.close");
                break;
            case WorkOutcome.Cracked:
                if (r.Kind == CraftKind.Work) FinishCoach();
                ShowStatus(_text.Get("ui.work.cracked", LostText(s)), "bad");
                Leave.Text = _text.Get("ui.work.close");
                break;
            case WorkOutcome.Stopped:
                ShowStatus(_text.Get("ui.work.stopped"), "attention");
                Leave.Text = _text.Get("ui.work.close");
                break;
            // Only action values up to Steady name a press. Anything higher falls through to the
            // default branch.
            case WorkOutcome.Running when s.Action <= (byte)CraftAction.Steady:
            {
                // Name the press; status carries reading, ring carries timing.
                var a = (CraftAction)s.Action;
                var glyph = _text.Get("craft.action." + a.ToString().ToLowerInvariant());
                if (a is CraftAction.Strike or CraftAction.Draw)
                {
                    // The flash count is kept for StateText.
                    _flashes++;
                    _ring.Flash(s.Grade, _text.Get("ui.meter." + s.Grade.ToString().ToLowerInvariant()));
                    ShowStatus(_text.Get("ui.work.pressed_timed", glyph, _text.Get("ui.meter." + s.Grade.ToString().ToLowerInvariant())), "ink");
                }
                else
                    ShowStatus(_text.Get("ui.work.pressed", glyph), "ink");
                Leave.Text = _text.Get("ui.work.leave");
                break;
            }
            default:
                Leave.Text = _text.Get(s.Outcome == WorkOutcome.Batch ? "ui.work.stop" : "ui.work.leave");
                break;
        }
    }

    /// <summary>Sets the status line, tinted by the theme token named for its role.</summary>
    private void ShowStatus(string text, string token)
    {
        _status.Text = text;
        // The role token's hyphens become underscores to match the theme's names for it.
        if (HasThemeColor(token.Replace('-', '_'), "Tokens"))
            _status.AddThemeColorOverride("font_color", GetThemeColor(token.Replace('-', '_'), "Tokens"));
    }

    private void ShowHint() => _hint.Text = _text.Get(_actionRow.Visible ? "ui.work.hint" : "ui.work.hint_batch");

    private void DeviceChanged()
    {
        ShowHint();
        // A device change redraws the glyphs on cards and coach. Because the step counter is
        // unchanged, no outcome is replayed.
        Sync();
    }

    private string RoleText(InputRole role) =>
        role switch { InputRole.Part => " (" + _text.Get("ui.work.role_part") + ")", InputRole.Property => " (" + _text.Get("ui.work.role_property") + ")", _ => "" };

    // ─── Encoding ───────────────────────────────────────────────────────────────────────────────────

    /// <summary>The localization key of a condition, by its lowercased name.</summary>
    public static string ConditionKey(CraftCondition c) => "craft.condition." + c.ToString().ToLowerInvariant();

    /// <summary>The localization key of a finish band, by its lowercased name.</summary>
    public static string BandKey(FinishBand b) => "craft.band." + b.ToString().ToLowerInvariant();

    // ─── Test reading ───────────────────────────────────────────────────────────────────────────────

    public string StateText()
    {
        // A one-line reading of the window for tests. The ring reads -1 while hidden.
        var s = _source.Step;
        return
            $"outcome={(s?.Outcome.ToString().ToLowerInvariant() ?? "-")} sub={_sub.Text} progress={_progressText.Text} finish={_finishText.Text} " +
            $"temper={_temperText.Text} patience={_patienceText.Text} now={_nowName.Text} next={_nextName.Text} acts={string.Join("|", Actions.Where(b => b.Visible).Select(b => b.Text.Split('\n')[0].Trim() + (b.Disabled ? "(off)" : "")))} " +
            $"status={(_status.Text.Length > 0 ? _status.Text : "-")} coach={(_coach.Visible ? _coach.Text : "-")} flashes={_flashes} ring={(_ring.Visible ? _ring.PhaseMs : -1)} " +
            $"batch={(_batch.Visible ? _batchText.Text : "-")} " +
            $"leave={Leave.Text} confirm={(PendingConfirm == null ? "-" : "open")}";
    }
}
