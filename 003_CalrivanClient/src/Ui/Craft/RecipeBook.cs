using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Reactive;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.UiShell.Windows;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft;

/// <summary>
/// Recipe browser: every recipe, grouped by skill, with a detail panel for the selection — what
/// it makes, from what, and the batch stepper. The panel only mirrors the gates it can see; the
/// start itself is the server's to accept or refuse.
/// </summary>
public partial class RecipeBook : WindowContent
{
  private const float RowWidth = 250f;
  private const float RowHeight = 40f;
  private const int IconSize = 32;
  private const int VisibleRows = 10;
  private const float DetailWidth = 340f;

  private readonly ICraftSource _source;
  private readonly CraftCatalog _catalog;
  private readonly ILocalizer _text;
  private readonly ItemCatalog _items;
  private readonly ItemUses _uses;
  private readonly IActiveInput? _input;

  private readonly ListDetail _body = new(RowWidth, RowHeight, VisibleRows, DetailWidth, 1, 4, 3);
  private readonly KeyedRows<Entry, Control> _rows;
  private readonly List<Entry> _entries = new();
  private readonly List<(ItemRow Node, RecipeDef Recipe)> _rowList = new();

  private readonly Label _name = new() { Name = "DetailName", ThemeTypeVariation = "Heading" };
  private readonly Label _what = new() { Name = "DetailWhat", AutowrapMode = TextServer.AutowrapMode.WordSmart };
  private readonly VBoxContainer _gives = new() { Name = "Gives" };
  private readonly VBoxContainer _inputs = new() { Name = "Inputs" };
  private readonly HBoxContainer _stepper = new() { Name = "Stepper" };
  private readonly Label _count = new() { Name = "Count", HorizontalAlignment = HorizontalAlignment.Center, CustomMinimumSize = new Vector2(36f, 0f) };
  private readonly Label _block = new() { Name = "Block", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1f, 0f) };
  private readonly Label _status = new() { Name = "Status", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1f, 24f) };
  private readonly Label _hint = new() { Name = "Hint", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1f, 0f) };

  /// <summary>
  /// -1 means no recipe is shown and Shown is null. This is only the case before the first
  /// ShowDetail.
  /// </summary>
  private int _detail = -1;
  private int _countValue = 1;
  /// <summary>
  /// Stays -1 until the first Sync records the server's rejection count, so a rejection from before
  /// the window opened never shows in the status line.
  /// </summary>
  private int _rejectsSeen = -1;
  private int _times = 1;
  private uint _givesOut;
  /// <summary>
  /// 0 means the recipe's own material fills the property slot.
  /// </summary>
  private uint _property;
  private KeyedRows<(string, string, string), HBoxContainer>? _givesShow;
  private KeyedRows<RecipeInput, HBoxContainer>? _inputRows;

  /// <summary>The window's title — it carries the recipe count.</summary>
  public override string Title =>
    _text.Get("ui.recipes.title", _rowList.Count);

  public RecipeBook(ICraftSource source, ILocalizer text, IActiveInput? input = null,
    CraftCatalog? catalog = null, ItemCatalog? items = null, FoodBook? food = null)
  {
    _source = source;
    _text = text;
    _input = input;
    _catalog = catalog ?? CraftCatalog.Shipped;
    _items = items ?? ItemCatalog.Shipped;
    _uses = new ItemUses(_catalog, _items, food ?? ItemUses.ShippedFood);
    Name = "RecipeBook";
    WindowTag = "recipes";
    // A tool window: floating, no pin.
    Dockable = false;
    CanPin = false;

    var column = new VBoxContainer { Name = "Column" };
    column.AddThemeConstantOverride("separation", Spacing.Default(3));
    AddChild(column);
    _body.Side.AddChild(Detail());
    column.AddChild(_body);
    column.AddChild(_status);
    column.AddChild(_hint);

    _rows = new KeyedRows<Entry, Control>(_body.Rows, e => e.Key, NewRow, FillRow);
    _givesShow = new KeyedRows<(string, string, string), HBoxContainer>(_gives, g => g.Item1, NewGive, FillGive);
    // Input rows are keyed by the recipe's own item, not the substituted one. Switching the
    // property refills the same row instead of replacing it.
    _inputRows = new KeyedRows<RecipeInput, HBoxContainer>(_inputs,
      x => x.Item.ToString(CultureInfo.InvariantCulture), NewInput, FillInput);
    // Entry.Index must equal the recipe's position in _rowList, because rows are looked up by that
    // index everywhere. This holds only while the first Show creates every row once, in entry
    // order.
    ListEntries();
    _body.SetEmpty(_entries.Count, "");
    _rows.Show(_entries);
    // Needs the heads already in _entries. It moves the tabs above the list after the list is
    // added.
    BuildTabs(column);
    // Open on the first recipe at the station nearby, if there is one; otherwise the first
    // recipe. The tab follows the opened recipe's skill.
    if (_rowList.Count > 0)
    {
      // ShowDetail runs first, so ShowSkill sees a shown recipe in the same skill and keeps it
      // rather than jumping to the skill's first row.
      var station = FirstAtStation();
      ShowDetail(station);
      ShowSkill(_rowList[station].Recipe.Skill, false);
    }
    // The gamepad hint follows the active input device.
    if (_input != null)
      Bindings.On(
        h => { _input.Changed += h; },
        h => { _input.Changed -= h; },
        ShowHint, true);
    else
      ShowHint();
    CustomMinimumSize = column.GetCombinedMinimumSize();
    column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
  }

  // Nodes the tests drive by name — and the only place a player confirms a start.
  public Button Start { get; private set; } = null!;
  public Button Minus { get; private set; } = null!;
  public Button Plus { get; private set; } = null!;
  /// <summary>The property-slot switch: cycles the materials that can fill the part's
  /// property slot.</summary>
  public Button Property { get; private set; } = null!;
  public Button Salvage { get; private set; } = null!;

  /// <summary>The shown recipe, or null when there is none.</summary>
  public RecipeDef? Shown => _detail >= 0 && _detail < _rowList.Count ? _rowList[_detail].Recipe : null;

  /// <summary>Window settings with a content-sized minimum size.</summary>
  public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

  private Control Detail()
  {
    var panel = new PanelContainer
    {
      Name = "Detail",
      ThemeTypeVariation = "ReadoutWell",
      SizeFlagsVertical = Control.SizeFlags.ExpandFill
    };
    var scroll = new ScrollContainer
    {
      Name = "DetailScroll",
      HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
      FollowFocus = true
    };
    panel.AddChild(scroll);
    var lines = new VBoxContainer
    {
      Name = "Lines",
      CustomMinimumSize = new Vector2(DetailWidth - Spacing.Default(6), 0f),
      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
    };
    lines.AddThemeConstantOverride("separation", Spacing.Default(2));
    scroll.AddChild(lines);
    lines.AddChild(_name);
    lines.AddChild(_what);
    lines.AddChild(GivesBox());
    lines.AddChild(new Label { Name = "NeedsHead", Text = _text.Get("ui.recipes.needs"), ThemeTypeVariation = "Heading" });
    _inputs.AddThemeConstantOverride("separation", Spacing.Default(1));
    lines.AddChild(_inputs);

    Property = new Button
    {
      Name = "Property",
      ThemeTypeVariation = "SecondaryButton",
      Alignment = HorizontalAlignment.Left,
      AutowrapMode = TextServer.AutowrapMode.WordSmart,
      CustomMinimumSize = new Vector2(1f, 0f)
    };
    Property.Pressed += NextProperty;
    lines.AddChild(Property);

    _stepper.AddThemeConstantOverride("separation", Spacing.Default(2));
    Minus = new Button { Name = "Minus", Text = "−", CustomMinimumSize = new Vector2(36f, 0f), ThemeTypeVariation = "SecondaryButton" };
    Plus = new Button { Name = "Plus", Text = "+", CustomMinimumSize = new Vector2(36f, 0f), ThemeTypeVariation = "SecondaryButton" };
    Minus.Pressed += () => Step(-1);
    Plus.Pressed += () => Step(1);
    _stepper.AddChild(new Label { Text = _text.Get("ui.recipes.count") });
    _stepper.AddChild(Minus);
    _stepper.AddChild(_count);
    _stepper.AddChild(Plus);
    lines.AddChild(_stepper);

    Start = new Button { Name = "Start" };
    Start.Pressed += RunStart;
    lines.AddChild(Start);
    lines.AddChild(_block);

    Salvage = new Button
    {
      Name = "Salvage",
      ThemeTypeVariation = "SecondaryButton",
      Alignment = HorizontalAlignment.Left,
      AutowrapMode = TextServer.AutowrapMode.WordSmart,
      CustomMinimumSize = new Vector2(1f, 0f)
    };
    Salvage.Pressed += RunSalvage;
    // Leaving the button disarms the confirmation.
    Salvage.FocusExited += () => _salvageArmed = false;
    lines.AddChild(Salvage);

    // Start's top neighbour set here is only a default. Sync sets it again for each recipe.
    Start.FocusNeighborTop = Start.GetPathTo(Plus);
    Plus.FocusNeighborBottom = Plus.GetPathTo(Start);
    Minus.FocusNeighborBottom = Minus.GetPathTo(Start);
    return panel;
  }

  /// <summary>The catalog is ordered by skill line already, so the grouping is one pass. The
  /// head names the line; the detail panel says level and station.</summary>
  private void ListEntries()
  {
    // Grouping relies on recipes of one skill being adjacent. A skill split across the catalog
    // would get a second head here and a second tab in BuildTabs.
    var skill = "";
    var index = 0;
    foreach (var recipe in _catalog.Recipes)
    {
      if (recipe.Skill != skill)
      {
        skill = recipe.Skill;
        // The "head:" and "recipe:" prefixes keep head keys and recipe keys from ever colliding in
        // KeyedRows.
        _entries.Add(new Entry("head:" + skill, skill, -1, null));
      }
      _entries.Add(new Entry("recipe:" + recipe.Id, skill, index++, recipe));
    }
  }

  private Control NewRow(Entry e)
  {
    if (e.Recipe is not RecipeDef r)
      return new Label { Name = "Head_" + e.Skill[(e.Skill.IndexOf(':') + 1)..],
        Text = _text.Get(CraftCatalog.SkillKey(e.Skill)),
        ThemeTypeVariation = "SectionHead" };
    var row = new ItemRow(RowWidth, RowHeight, IconSize) { Name = "Row_" + e.Index.ToString(CultureInfo.InvariantCulture) };
    row.Fill(ItemIconAtlas.Shipped.ForKey(_items.IconKeyOf(r.OutputHash), IconSize),
      _text.Get(_items.NameKeyOf(r.OutputHash)), "", false);
    row.TooltipText = _text.Get(r.Kind == CraftKind.Work ? "ui.recipes.kind_work" : "ui.recipes.kind_batch");
    ChosenPlate.Apply(row);
    row.ToggleMode = true;
    // A copy of the index, so each row's handlers keep their own recipe.
    var entry = e.Index;
    // Focus alone shows the detail, so walking the list with Up and Down previews each recipe.
    row.FocusEntered += () => ShowDetail(entry);
    row.Pressed += () => Pick(entry);
    _rowList.Add((row, r));
    return row;
  }

  // The shown recipe's row reads as selected, and only that one.
  private void FillRow(Control node, Entry e)
  {
    if (node is ItemRow row)
      row.SetPressedNoSignal(e.Index == _detail);
  }

  // Only the shown skill's rows take part in vertical navigation, so each skill is its own
  // column; Up/Down wrap at both ends.
  private void LinkRows(List<int> shown)
  {
    for (var i = 0; i < shown.Count; i++)
    {
      var row = _rowList[shown[i]].Node;
      // (i + n - 1) % n wraps upward. With 5 rows, Up from row 0 goes to row 4, and Down from row
      // 4 goes to row 0. A single row points at itself both ways.
      row.FocusNeighborTop = row.GetPathTo(_rowList[shown[(i + shown.Count - 1) % shown.Count]].Node);
      row.FocusNeighborBottom = row.GetPathTo(_rowList[shown[(i + 1) % shown.Count]].Node);
      // Left on a row has nowhere else to go in the list/detail layout; point it at itself
      // explicitly rather than leaving it to Godot's pick.
      row.FocusNeighborLeft = row.GetPathTo(row);
    }
  }

  /// <summary>The first recipe at the station nearby; index 0 otherwise.</summary>
  private int FirstAtStation()
  {
    var station = _source.StationNear;
    for (var i = 0; i < _rowList.Count; i++)
      if (_rowList[i].Recipe.StationHash == station) return i;
    return 0;
  }

  // Focus belongs on show, not construction.
  public override void OnShown()
  {
    base.OnShown();
    // Deferred so the grab happens once the window is in the tree. FocusFirst also checks this and
    // falls back to row 0 while no recipe is shown.
    CallDeferred(MethodName.FocusFirst);
  }

  public void FocusFirst()
  {
    if (IsInsideTree() && _rowList.Count > 0) _rowList[Math.Max(0, _detail)].Node.GrabFocus();
  }

  // The held counts and the station have no signal of their own; refresh every tenth frame.
  public override void _Process(double delta)
  {
    // Sync also refills the rows and relinks every focus neighbour, so the same work runs at this
    // rate.
    if (Shown != null && Engine.GetProcessFrames() % 10 == 0) Sync();
  }

  private void ShowDetail(int index)
  {
    // Out-of-range indexes are ignored, so _detail only ever holds -1 or a valid row.
    if (index < 0 || index >= _rowList.Count) return;
    // A different recipe starts from a count of one, its own property and a disarmed salvage;
    // the same one keeps them.
    if (index != _detail)
    {
      _countValue = 1;
      _property = 0;
      _salvageArmed = false;
    }
    _detail = index;
    Sync();
  }

  private void Pick(int index)
  {
    ShowDetail(index);
    // Work: straight to the start. Batch: the count first.
    if (_stepper.Visible) Plus.GrabFocus();
    else Start.GrabFocus();
  }

  private void Step(int by)
  {
    // The range 1 to 20 must match the Minus and Plus disable checks in Sync.
    _countValue = Math.Clamp(_countValue + by, 1, 20);
    Sync();
  }

  private void RunStart()
  {
    if (Shown is not RecipeDef r) return;
    // Checked again on press. Start.Disabled only refreshes on Sync, every tenth frame, so the
    // held counts or the station can change in between.
    if (Block(r, _countValue) is { Length: > 0 }) return;
    // A refused start shows the last rejection reason; otherwise the line clears.
    if (!_source.Start(r.Hash, r.Kind == CraftKind.Batch ? _countValue : 1, _property) && _source.LastReject.Length > 0)
      _status.Text = _text.Get(_source.LastReject);
    else _status.Text = "";
  }

  /// <summary>The gates as far as the client knows them: place, skill, materials x batch
  /// count. Returns the reason's localization key, or "" when nothing blocks.</summary>
  public string Block(RecipeDef r, int count)
  {
    if (_source.StationNear != r.StationHash) return "ui.recipes.need_station";
    var skill = r.SkillHash;
    // A level below 1 counts as 1, so a level-1 recipe never blocks on skill.
    var level = _source.Skills.FirstOrDefault(s => s.Skill == skill).Level;
    if (Math.Max(1, (int)level) < r.Level) return "ui.recipes.need_level";
    // A work recipe checks its inputs once; a batch checks them times the count. Two of an input
    // over a count of 5 needs 10 held.
    var times = r.Kind == CraftKind.Batch ? count : 1;
    // The property switch's choice stands in for the property slot's own material.
    return r.Inputs.Any(x => _source.Held(ItemOf(x)) < x.Count * times) ? "ui.recipes.need_inputs" : "";
  }

  /// <summary>The item one input slot would consume — the property switch substitutes its own
  /// choice on the property slot and leaves every other row as the recipe wrote it.</summary>
  private uint ItemOf(RecipeInput x) => x.Role == InputRole.Property && _property != 0 ? _property : x.Item;

  /// <summary>The properties the work recipe's property slot accepts right now: its own
  /// material first, then every other property material the player holds at least its count
  /// of. Empty when the recipe has no property slot.</summary>
  private List<uint> PropertyChoices(RecipeDef r)
  {
    var choices = new List<uint>();
    if (r.Kind != CraftKind.Work || r.PropertySlot < 0) return choices;
    var input = r.Inputs[r.PropertySlot];
    choices.Add(input.Item);
    // The recipe's own material is always listed first, held or not. Any other material is offered
    // only when the player holds at least the slot's count of it.
    foreach (var item in _items.PropertyMaterials)
      if (item.Hash != input.Item && _source.Held(item.Hash) >= input.Count)
        choices.Add(item.Hash);
    return choices;
  }

  /// <summary>Cycles the property choice; the default is noted as 0 so the switch visibly
  /// returns to the recipe's own material.</summary>
  private void NextProperty()
  {
    if (Shown is not RecipeDef r) return;
    var choices = PropertyChoices(r);
    if (choices.Count == 0) return;
    // A property no longer in the list gives -1 here, so the next pick is choices[0] and the
    // switch falls back to the recipe's own material. With choices [A, B, C] and B chosen, the
    // next pick is C, and after C it is back to A, stored as 0.
    var at = choices.IndexOf(_property == 0 ? choices[0] : _property);
    var next = choices[(at + 1) % choices.Count];
    // The recipe's own material is kept as 0, so a recipe switch's reset to 0 and a full cycle
    // look the same.
    _property = next == choices[0] ? 0 : next;
    Sync();
  }

  private void SyncProperty(RecipeDef r)
  {
    var choices = PropertyChoices(r);
    // A choice the player no longer holds falls back to the recipe's own.
    if (_property != 0 && !choices.Contains(_property)) _property = 0;
    Property.Visible = choices.Count > 0;
    if (!Property.Visible) return;
    var chosen = ItemOf(r.Inputs[r.PropertySlot]);
    var key = _items.PropertyKeyOf(chosen);
    var material = _text.Get(_items.NameKeyOf(chosen));
    Property.Text = key.Length > 0
      ? _text.Get("ui.recipes.property", material, _text.Get(key))
      : _text.Get("ui.recipes.property_none", material);
    // Only the recipe's own material is available, so there is nothing to switch to.
    Property.Disabled = choices.Count < 2;
    Property.ThemeTypeVariation = Property.Disabled ? "GhostButton" : "SecondaryButton";
    Property.TooltipText = Property.Disabled ? "" : _text.Get("ui.recipes.property_change");
  }

  /// <summary>The bag piece Salvage would return: only for a work recipe that is its output's
  /// salvage recipe, and only an unruned item of that output held in the bag.</summary>
  private BagStack? SalvagePiece(RecipeDef r)
  {
    if (r.Kind != CraftKind.Work ||
        PartRules.SalvageRecipe(_catalog.Recipes, r.OutputHash) != r) return null;
    foreach (var stack in _source.Bag)
      if (stack.Def == r.OutputHash && stack.ItemId != 0 && !stack.Runed) return stack;
    return null;
  }

  /// <summary>What the Salvage button names as returned: counts and item names joined with
  /// ", ", or the nothing-returned line.</summary>
  private string ReturnsText(RecipeDef r)
  {
    var names = PartRules.SalvageReturns(r)
      .Select(x => x.Item2.ToString(CultureInfo.InvariantCulture) + " " + _text.Get(_items.NameKeyOf(x.Item1)))
      .ToList();
    return names.Count > 0 ? string.Join(", ", names) : _text.Get("ui.recipes.salvage_nothing");
  }

  private bool _salvageArmed;

  /// <summary>The last sent salvage's item and prefab. Set when the send goes out, cleared
  /// once the piece leaves the bag or a rejection arrives.</summary>
  private (long Entity, uint Def)? _salvaging;

  private void RunSalvage()
  {
    if (Shown is not RecipeDef r || SalvagePiece(r) is not BagStack piece) return;
    // Checked again on press. The button is disabled off station only as of the last Sync.
    if (_source.StationNear != r.StationHash) return; // no keyboard path around the gate
    // The first press only arms the button, and Sync turns its text into the confirmation. A
    // second press while still armed sends the salvage.
    if (!_salvageArmed)
    {
      _salvageArmed = true;
      Sync();
      return;
    }
    _salvageArmed = false;
    _status.Text = "";
    // The piece is remembered only when the send went out. SyncSalvage then waits for that item id
    // to leave the bag before naming it in the status line.
    if (_source.Salvage(piece.Slot, piece.ItemId))
      _salvaging = (piece.ItemId, piece.Def);
    Sync();
  }

  private void SyncSalvage(RecipeDef r, string station)
  {
    if (_salvaging is (var id, var def))
    {
      // Acknowledged by the piece leaving the bag. The item name comes from the sent record,
      // so the line is exact.
      if (_source.Bag.All(s => s.ItemId != id))
      {
        _status.Text = _text.Get("ui.recipes.salvaged", _text.Get(_items.NameKeyOf(def)));
        _salvaging = null;
      }
    }
    var piece = SalvagePiece(r);
    // The button is about to hide: move focus out first so it is not stranded.
    if (piece == null && Salvage.HasFocus()) Start.GrabFocus();
    Salvage.Visible = piece != null;
    if (piece == null)
    {
      _salvageArmed = false;
      return;
    }
    var atStation = _source.StationNear == r.StationHash;
    // Leaving the station also disarms, so returning needs two fresh presses.
    if (!atStation) _salvageArmed = false; // leaving the station disarms
    // Disabled, not hidden: the button still explains its own gate.
    Salvage.Disabled = !atStation;
    var name = _text.Get(_items.NameKeyOf(r.OutputHash));
    Salvage.Text = _salvageArmed
      ? _text.Get("ui.recipes.salvage_confirm", name, ReturnsText(r))
      : atStation
        ? _text.Get("ui.recipes.salvage", name, ReturnsText(r))
        : _text.Get("ui.recipes.salvage_station", station);
  }

  private void Sync()
  {
    // Refilling the rows keeps the pressed look on the shown recipe only.
    _rows.Show(_entries);
    if (Shown is not RecipeDef r) return;
    _name.Text = _text.Get(_items.NameKeyOf(r.OutputHash));
    // Set before _givesShow.Show, because FillGive takes the output icon from it rather than from
    // the tuple.
    _givesOut = r.OutputHash;
    // Gives: the output, then what it serves.
    _givesShow!.Show(Gives(r));
    var stationName = _text.Get(CraftCatalog.StationKey(r.Station));
    _what.Text = r.Kind == CraftKind.Work
      ? _text.Get("ui.recipes.what_work", _text.Get(CraftCatalog.SkillKey(r.Skill)), r.Level, stationName)
      : _text.Get("ui.recipes.what_batch", _text.Get(CraftCatalog.SkillKey(r.Skill)), r.Level,
        stationName, (r.BatchMs / 1000f).ToString("0.#", CultureInfo.InvariantCulture));
    // The title carries the source tooltip and stops the mouse so nothing swallows it.
    _name.TooltipText = _text.Get("ui.recipes.source_known");
    _name.MouseFilter = Control.MouseFilterEnum.Stop;
    // Set before _inputRows.Show, because FillInput multiplies each input count by it. For
    // example, an input of 3 in a batch of 4 shows a need of 12.
    _times = r.Kind == CraftKind.Batch ? _countValue : 1;
    // Runs before the input rows and Block, because it may reset a property the player no longer
    // holds. FillInput and Block both read the choice through ItemOf.
    SyncProperty(r);
    _inputRows!.Show(r.Inputs);
    _stepper.Visible = r.Kind == CraftKind.Batch;
    _count.Text = _countValue.ToString(CultureInfo.InvariantCulture);
    Minus.Disabled = _countValue <= 1;
    Plus.Disabled = _countValue >= 20;
    var blocked = Block(r, _countValue);
    Start.Text = r.Kind == CraftKind.Work ? _text.Get("ui.recipes.start_work") : _text.Get("ui.recipes.start_batch", _countValue);
    Start.Disabled = blocked.Length > 0;
    // Block returns a key; the station clause takes the station name, the level clause the
    // skill and the level.
    _block.Text = blocked.Length == 0 ? "" : blocked == "ui.recipes.need_station"
      ? _text.Get(blocked, stationName)
      : blocked == "ui.recipes.need_level" ? _text.Get(blocked, _text.Get(CraftCatalog.SkillKey(r.Skill)), r.Level) : _text.Get(blocked);
    Tint(_block, "bad");
    SyncSalvage(r, stationName);
    // Left from the detail's controls leads back to the shown row.
    var anchor = _rowList[_detail].Node;
    // Down walks the column: Start -> Salvage (when shown). Salvage's own bottom neighbor
    // loops to itself, so focus stays put rather than escaping.
    Start.FocusNeighborBottom = Start.GetPathTo(Salvage.Visible ? Salvage : Start);
    Salvage.FocusNeighborTop = Salvage.GetPathTo(Start);
    Salvage.FocusNeighborBottom = Salvage.GetPathTo(Salvage);
    Salvage.FocusNeighborLeft = Salvage.GetPathTo(anchor);
    Start.FocusNeighborLeft = Start.GetPathTo(anchor);
    Property.FocusNeighborLeft = Property.GetPathTo(anchor);
    Property.FocusNeighborBottom = Property.GetPathTo(Start);
    Start.FocusNeighborTop = Start.GetPathTo(_stepper.Visible ? Plus : Property.Visible && !Property.Disabled ? Property : Start);
    Minus.FocusNeighborLeft = Minus.GetPathTo(anchor);
    // Right from a row enters the column at the stepper's Plus on a batch, at the property
    // switch when it has a choice, at Start otherwise — so every Left has a way back in.
    var entry = _stepper.Visible ? Plus : Property.Visible && !Property.Disabled ? Property : Start;
    foreach (var row in _rowList)
      row.Node.FocusNeighborRight = row.Node.GetPathTo(entry);
    if (_source.Rejects != _rejectsSeen)
    {
      if (_rejectsSeen >= 0 && _source.LastReject.Length > 0) _status.Text = _text.Get(_source.LastReject);
      _rejectsSeen = _source.Rejects;
      _salvaging = null;
    }
  }

  private Control GivesBox()
  {
    var box = new VBoxContainer { Name = "GivesBox" };
    box.AddThemeConstantOverride("separation", Spacing.Default(1));
    box.AddChild(new Label { Name = "GivesHead", Text = _text.Get("ui.recipes.gives"), ThemeTypeVariation = "Heading" });
    _gives.AddThemeConstantOverride("separation", Spacing.Default(1));
    box.AddChild(_gives);
    return box;
  }

  /// <summary>The output line, then one line per use of the output (see ItemUses). Each tuple
  /// is key, text and count; the output's key is "out".</summary>
  private List<(string, string, string)> Gives(RecipeDef r)
  {
    var list = new List<(string, string, string)>
    {
      ("out", _text.Get(_items.NameKeyOf(r.OutputHash)), "x" + r.OutputCount.ToString(CultureInfo.InvariantCulture))
    };
    var i = 0;
    foreach (var (line, count) in _uses.Of(r.OutputHash, _text))
      list.Add(("fx" + i++.ToString(CultureInfo.InvariantCulture), line, count));
    return list;
  }

  private HBoxContainer NewGive((string, string, string) g)
  {
    var top = g.Item1 == "out";
    var line = new HBoxContainer
    {
      Name = top ? "Output" : "Effect"
    };
    line.AddThemeConstantOverride("separation", Spacing.Default(2));
    if (top)
      line.AddChild(IconRect(IconSize));
    line.AddChild(new Label { Name = "Item", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
      VerticalAlignment = VerticalAlignment.Center,
      // The output stays on its line; effect lines wrap, so no sentence is cut mid-way.
      AutowrapMode = top ? TextServer.AutowrapMode.Off : TextServer.AutowrapMode.WordSmart,
      CustomMinimumSize = new Vector2(1f, 0f) });
    line.AddChild(new Label { Name = "Count", VerticalAlignment = VerticalAlignment.Center });
    return line;
  }

  private void FillGive(HBoxContainer line, (string, string, string) g)
  {
    // Only the output line has an icon, so the lookup may find nothing.
    var icon = line.GetNodeOrNull<TextureRect>("Icon");
    if (icon != null) SetIcon(icon, _givesOut);
    line.GetNode<Label>("Item").Text = g.Item2;
    var count = line.GetNode<Label>("Count");
    count.Text = g.Item3;
    count.Visible = g.Item3.Length > 0;
  }

  private HBoxContainer NewInput(RecipeInput x)
  {
    var line = new HBoxContainer { Name = "Input" };
    line.AddThemeConstantOverride("separation", Spacing.Default(2));
    line.AddChild(IconRect(24));
    line.AddChild(new Label { Name = "Item", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
      VerticalAlignment = VerticalAlignment.Center });
    line.AddChild(new Label { Name = "Have", VerticalAlignment = VerticalAlignment.Center });
    return line;
  }

  private void FillInput(HBoxContainer line, RecipeInput x)
  {
    var item = ItemOf(x);
    SetIcon(line.GetNode<TextureRect>("Icon"), item);
    line.GetNode<Label>("Item").Text = _text.Get(_items.NameKeyOf(item)) + RoleText(x.Role);
    var has = _source.Held(item);
    var need = x.Count * _times;
    var have = line.GetNode<Label>("Have");
    have.Text = $"{has} / {need}";
    Tint(have, has >= need ? "good" : "bad");
  }

  private static TextureRect IconRect(float size) =>
    new() { Name = "Icon", CustomMinimumSize = new Vector2(size, size), MouseFilter = Control.MouseFilterEnum.Ignore,
      ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
      SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };

  private void SetIcon(TextureRect icon, uint item)
  {
    // The atlas size follows the rect's minimum width: 32 for the output and 24 for inputs.
    icon.Texture = ItemIconAtlas.Shipped.ForKey(_items.IconKeyOf(item), (int)icon.CustomMinimumSize.X);
    // Hidden when the atlas has no texture for the key, so no empty box takes space.
    icon.Visible = icon.Texture != null;
  }

  private string RoleText(InputRole role) =>
    role switch { InputRole.Part => " (" + _text.Get("ui.work.role_part") + ")",
      InputRole.Property => " (" + _text.Get("ui.work.role_property") + ")", _ => "" };

  /// <summary>Token-colored label; falls back to the default color outside the theme.</summary>
  private void Tint(Label label, string token)
  {
    if (HasThemeColor(token, "Tokens"))
      label.AddThemeColorOverride("font_color", GetThemeColor(token, "Tokens"));
  }

  private void ShowHint()
  {
    // Without an input source this reads as not a gamepad, so the hint stays hidden.
    var gamepad = _input?.Device == InputDevice.Gamepad;
    _hint.Text = gamepad ? _text.Get("ui.recipes.hint_pad") : "";
    _hint.Visible = gamepad;
  }

  /// <summary>A one-line readout of the window's focus, detail and controls.</summary>
  public string StateText()
  {
    var owner = GetViewport()?.GuiGetFocusOwner();
    var row = _rowList.FindIndex(e => e.Node == owner);
    var focus = row < 0 ? owner?.Name.ToString() ?? "-" : "row:" + row;
    var inputs = string.Join(",", _inputs.GetChildren().OfType<HBoxContainer>().Select(
      l => l.GetNode<Label>("Item").Text + "=" + l.GetNode<Label>("Have").Text));
    var rows = string.Join(",", _rowList.Select(e => e.Node.NameLabel.Text));
    var gives = string.Join(",", _gives.GetChildren().OfType<HBoxContainer>().Select(
      l => string.Join(" ", l.GetChildren().OfType<Label>().Where(x => x.Visible).Select(x => x.Text))));
    // The count reads 0 for a work recipe, which has no stepper.
    return $"focus={focus} detail={_detail} name={_name.Text} gives=[{gives}] inputs=[{inputs}] count={(_stepper.Visible ? _countValue : 0)} " +
      $"start={Start.Text}{(Start.Disabled ? "(off)" : "")} block={(_block.Text.Length > 0 ? _block.Text : "-")} " +
      $"status={(_status.Text.Length > 0 ? _status.Text : "-")} rows=[{rows}] property={(Property.Visible ? Property.Text + (Property.Disabled ? "(off)" : "") : "-")} " +
      $"salvage={(Salvage.Visible ? Salvage.Text + (Salvage.Disabled ? "(off)" : "") : "-")}";
  }

  // One tab per skill head, in the catalog's order; a tab shows only its skill's rows.
  private readonly HFlowContainer _tabs = new() { Name = "SkillTabs" };
  private readonly List<string> _skillOrder = new();
  private string _skill = "";

  private void BuildTabs(Container column)
  {
    foreach (var e in _entries)
      if (e.Recipe == null) _skillOrder.Add(e.Skill);
    _tabs.AddThemeConstantOverride("h_separation", Spacing.Default(1));
    _tabs.AddThemeConstantOverride("v_separation", Spacing.Default(1));
    foreach (var skill in _skillOrder)
    {
      // This must derive the name exactly as ShowSkill does when matching tabs, or no tab reads as
      // pressed.
      var tab = new Button { Name = "Tab_" + skill[(skill.IndexOf(':') + 1)..],
        Text = _text.Get(CraftCatalog.SkillKey(skill)), ToggleMode = true };
      ChosenPlate.Apply(tab);
      var s = skill;
      tab.Pressed += () => ShowSkill(s, true);
      _tabs.AddChild(tab);
    }
    column.AddChild(_tabs);
    column.MoveChild(_tabs, 0); // the tabs sit above the list
  }

  private void ShowSkill(string skill, bool focusRow)
  {
    _skill = skill;
    foreach (var tab in _tabs.GetChildren().OfType<Button>())
      tab.SetPressedNoSignal(tab.Name == "Tab_" + skill[(skill.IndexOf(':') + 1)..]);
    // Only this skill's rows are visible; the heads drop too, the tab already names the skill.
    foreach (var node in _body.Rows.GetChildren().OfType<Control>())
      if (node is not ItemRow) node.Visible = false;
    var shown = new List<int>();
    for (var i = 0; i < _rowList.Count; i++)
    {
      var match = _rowList[i].Recipe.Skill == skill;
      _rowList[i].Node.Visible = match;
      if (match) shown.Add(i);
    }
    // Up/Down wrap within the visible rows only. A skill with no recipe leaves nothing to show.
    LinkRows(shown);
    if (shown.Count == 0) return;
    // The shown recipe stays if it belongs to the new skill; otherwise the skill's first recipe
    // takes over.
    var index = shown.Contains(_detail) ? _detail : shown[0];
    ShowDetail(index);
    if (focusRow && IsInsideTree())
      _rowList[index].Node.GrabFocus();
  }

  /// <summary>The gamepad shoulder buttons while focus is inside this window: the neighbouring
  /// skill tab, wrapping around.</summary>
  public override void _Input(InputEvent @event)
  {
    // Only presses count, not releases. With fewer than two skills there is nothing to switch to.
    if (_skillOrder.Count < 2 || !IsVisibleInTree() || @event is not InputEventJoypadButton { Pressed: true } button)
      return;
    if (button.ButtonIndex != JoyButton.LeftShoulder && button.ButtonIndex != JoyButton.RightShoulder) return;
    var focus = GetViewport()?.GuiGetFocusOwner();
    // Shoulder presses are taken only while focus is inside this window, so other windows still
    // receive them.
    if (focus == null || !IsAncestorOf(focus)) return;
    var step = button.ButtonIndex == JoyButton.LeftShoulder ? -1 : 1;
    // If the current skill is not in the list, counting starts from the first tab.
    var at = Math.Max(0, _skillOrder.IndexOf(_skill));
    // Wraps both ways: with 4 tabs, Left from the first tab goes to the last.
    ShowSkill(_skillOrder[(at + step + _skillOrder.Count) % _skillOrder.Count], true);
    // Marked handled so the same press does not also reach other windows.
    GetViewport().SetInputAsHandled();
  }

  /// <summary>
  /// A head entry has Index -1 and no recipe.
  /// </summary>
  private sealed record Entry(string Key, string Skill, int Index, RecipeDef? Recipe);
}
