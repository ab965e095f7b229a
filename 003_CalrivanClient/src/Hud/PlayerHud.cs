/*
 * Builds the player's on-screen HUD once in _Ready and refreshes it every frame in _Process from a
 * HudState that HudModel derives from the network client and the host clock. _Process runs in a
 * fixed order: PlaceVitals lays out the vitals block, the model is sampled (with an optional mock
 * "down" override), and then the bars, link pill, shaders, monster bars and death card are each
 * drawn from that one state. The state is kept in Last for StateText. Static layout values
 * (BarsTop, VitalsOverflow, VitalsHalfWidth, PromptLine, QuickSlotsShown) are shared with other
 * HUD parts so they can position themselves around the vitals. The rune, food, focus and cap
 * widgets belong to RuneFoodHud, which this class builds, places and updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Theme;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using static Godot.Control;

namespace Calrivan.Client.Hud;

/// <summary>The player's HUD: health and stamina bars, the link read, monster bars over the world,
/// the hit flash, the death fade and the death card.</summary>
public partial class PlayerHud : CanvasLayer
{
    /// <summary>The canvas layer the HUD draws on.</summary>
    public const int HudLayer = 50;
    /// <summary>
    /// Height in metres above a monster's world position where its bar is anchored before being
    /// projected to the screen.
    /// </summary>
    private const float MonsterBarHeightM = 1.4f;
    /// <summary>
    /// Nominal height of the vitals row, used to convert BarsTop into the row's bottom offset and
    /// to measure how far the row overflows upward.
    /// </summary>
    public const float VitalsHeight = 72f;
    /// <summary>
    /// Vertical gap between the top of the vitals row and the bottom of the notes stack, and added
    /// to the overflow only when the notes have any height.
    /// </summary>
    private const float NotesGap = 14f;
    private const int BarWidth = 340;

    /// <summary>
    /// Turns the client's raw state into the per-frame HudState and hands out the monster and
    /// death-hit lists.
    /// </summary>
    private readonly HudModel _model = new();
    /// <summary>
    /// Pool of on-screen monster bars; it only ever grows, and bars past the current monster count
    /// are hidden instead of freed.
    /// </summary>
    private readonly List<ProgressBar> _monsterBars = [];
    /// <summary>
    /// Cleared and refilled every frame with the monsters whose bars should show.
    /// </summary>
    private readonly List<MonsterBar> _monsters = [];
    /// <summary>
    /// Passed to HudModel.MonsterBars each frame alongside _monsters; it is kept as a field so the
    /// same list is reused.
    /// </summary>
    private readonly List<uint> _ids = [];
    /// <summary>
    /// Filled by HudModel.DeathCard with the hits that downed the player; its first entry supplies
    /// the attack name on the killer line.
    /// </summary>
    private readonly List<DeathHit> _deathHits = [];
    private readonly INetSimHost _host;

    public PlayerHud(
        INetSimHost host,
        Func<string>? riseKey = null,
        Func<string, string>? text = null,
        Func<IKeyMappingRegistry>? keys = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // Defaults: the rise prompt names the E key, and the text lookup returns its key
        // unchanged.
        _riseKey = riseKey ?? (() => "E");
         _text = text ?? (k => k);
        // RuneFood must exist before _Ready, because BuildBars and BuildNotes place its widgets
        // and _Process updates it.
        RuneFood = new RuneFoodHud(host, keys ?? (() => null), _text);
        Name = "PlayerHud";
        Layer = HudLayer;
    }

    public RuneFoodHud RuneFood { get; }

    public string RuneFoodText() => RuneFood.StateText();

    /// <summary>The vitals' plate: dark fill, gold edge, a soft shadow under it.</summary>
    public static StyleBoxFlat PlateBox(int padX = 10, int padY = 5, int radius = 999)
    {
        // With the default radius of 999 the corners clamp to a full pill shape at any height.
        var box = new StyleBoxFlat { BgColor = Plate, BorderColor = PlateEdge, ShadowColor = PlateShadow, ShadowSize = 4, ShadowOffset = new Vector2(0, 2) };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(radius);
        box.ContentMarginLeft = box.ContentMarginRight = padX;
        box.ContentMarginTop = box.ContentMarginBottom = padY;
        return box;
    }
    /// <summary>Re-skin a pill's slot: the skin's plaque while a skin is active, the plate otherwise;
    /// left alone when it already matches, so the steady state costs nothing.</summary>
    public static void FollowSkin(Control pill, string slot, int padX, int padY)
    {
        // True only when the slot already carries an override and that override is a texture box,
        // which is what the skin's plaque is taken to be.
        var tex = pill.HasThemeStyleboxOverride(slot) && pill.GetThemeStylebox(slot) is StyleBoxTexture;
        // Skips the rebuild when the override's kind already matches the skin state: a texture
        // while a skin is active, a flat plate while none is.
        if (pill.HasThemeStyleboxOverride(slot) && tex == UiSkin.Active)
        {
            return;
        }
        pill.AddThemeStyleboxOverride(slot, UiSkin.Active ? UiSkin.Plaque(padX, padY) : (StyleBox)PlateBox(padX, padY));
    }
    /// <summary>A dark outline and a one-pixel drop shadow, so a label still reads over any ground.</summary>
    public static void Outlined(Label label, int size = 5)
    {
        label.AddThemeColorOverride("font_outline_color", Outline);
        label.AddThemeConstantOverride("outline_size", size);
        // The shadow is the outline color at 80 percent alpha, offset one pixel straight down.
        var shadow = Outline;
        shadow.A = 0.8f;
        label.AddThemeColorOverride("font_shadow_color", shadow);
        label.AddThemeConstantOverride("shadow_offset_x", 0);
        label.AddThemeConstantOverride("shadow_offset_y", 1);
    }
    /// <summary>How far above the bottom edge the vitals bars reach: the margin, the quickslots'
    /// strip when they are shown, and the bars themselves.</summary>
    public static float BarsTop => 16 + (QuickSlotsShown ? 70 : 0) + VitalsHeight;
    /// <summary>The prompt line's height: the bars, what climbs above them, and a fixed margin.</summary>
    public static float PromptLine => BarsTop + VitalsOverflow + 24f;
    /// <summary>
    /// Set by PlaceVitals each frame: the row's height beyond VitalsHeight plus the notes stack and
    /// its gap, or zero when both are empty.
    /// </summary>
    private static float VitalsOverflow { get; set; }
    /// <summary>Half the vitals row's width.</summary>
    public static float VitalsHalfWidth { get; private set; }
    /// <summary>This build's hash for the connection pill: what works together, at a glance.</summary>
    private string BuildText()
    {
        // The server build comes from the welcome message; when it is absent or empty it reads
        // "?", which never equals the local commit and so shows the mismatch form.
        var own = BuildInfo.Commit;
        var server = _host.Client is { Welcome.Build.Length: > 0 } c ? c.Welcome.Build : "?";
        return server == own ? $"build {own}" : $"server {server} / client {own} MISMATCH";
    }
    private VBoxContainer _notes = null!;
    private Label _noDodge = null!;
    private ProgressBar _health = null!;
    private Label _healthNumber = null!;
    private ProgressBar _stamina = null!;
    private HatchBar _debt = null!;
    private ProgressBar _chip = null!;
    private Label _placeName = null!;
    private Control _monsterLayer = null!;
    public const string HearthPlaceName = "The village hearth";
    private PanelContainer _card = null!;
    private Label _cardKiller = null!;
    private Label _cardHits = null!;
    private HBoxContainer _vitalsRow = null!;
    private Label _cardRise = null!;
    private Label _cardParty = null!;
    private (string Reviver, int RiseInMs)? _fakeDown;
    private readonly Func<string> _riseKey;
    private readonly Func<string, string> _text;
    /// <summary>The whole stamina row, hidden while there is no stamina to show.</summary>
    private Control _staminaRow = null!;
    private Label _link = null!;
    private PanelContainer _linkPill = null!;
    public override void _Ready()
    {
        // Added first so the monster bars draw beneath every later child, including the hit flash
        // and the death fade.
        _monsterLayer = new Control { Name = "MonsterBars", MouseFilter = MouseFilterEnum.Ignore };
        _monsterLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_monsterLayer);

        // Crimson at the edges on a hit; the model drives how strong.
        _flashMat = new ShaderMaterial { Shader = new Shader { Code = EdgeShader } };
        // These two constants feed the edge shader's uniforms; strength is set per frame in
        // _Process.
        _flashMat.SetShaderParameter("clear", FlashClear);
        _flashMat.SetShaderParameter("peak", FlashPeak);
        _flash = new ColorRect { Name = "HitFlash", Material = _flashMat, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _flash.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_flash);
        // The fade is added after the flash and before the card, so it desaturates the world and
        // the flash while the card stays readable on top.
        _fadeMat = new ShaderMaterial { Shader = new Shader { Code = DeathShader } };

        _fade = new ColorRect { Name = "Fade", Material = _fadeMat, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _fade.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_fade);

        _card = new PanelContainer { Name = "DeathCard", MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _card.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color(0.1f, 0.08f, 0.07f, 0.85f), ContentMarginLeft = 24, ContentMarginRight = 24, ContentMarginTop = 16, ContentMarginBottom = 16, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6 });
        // Anchored to the center and then moved to 60 percent of the height; growing both ways
        // keeps it centered on that point as its text changes size.
        _card.SetAnchorsPreset(LayoutPreset.Center);
        _card.AnchorTop = _card.AnchorBottom = 0.6f;
        _card.GrowHorizontal = GrowDirection.Both;
        _card.GrowVertical = GrowDirection.Both;
        var lines = new VBoxContainer { Name = "Lines", MouseFilter = MouseFilterEnum.Ignore };
        _card.AddChild(lines);
        _downText = CardLabel("You fell", 24);
        lines.AddChild(_downText);
        _cardKiller = CardLabel("", 16);
        lines.AddChild(_cardKiller);
        _cardHits = CardLabel("", 14);
        _cardHits.AddThemeColorOverride("font_color",  new Color(0.8f, 0.74f, 0.66f));
        lines.AddChild(_cardHits);
        _cardParty = CardLabel("", 16);
        _cardParty.Name = "Party";
        _cardParty.AddThemeColorOverride("font_color", Cream);
        lines.AddChild(_cardParty);
        _cardRise = CardLabel("", 16);
        lines.AddChild(_cardRise);
        AddChild(_card);
        // The dock is added before the bars so the vitals row and notes, added by BuildBars, draw
        // over it.
        AddChild(HudDock.OnLayer());
        // Builds the vitals row and the notes stack; both need RuneFood's widgets, which are
        // created inside this call.
        BuildBars();
        // Starts hidden; _Process shows it and fades it by the model's place-name permille.
        _placeName = new Label { Name = "PlaceName", Text = HearthPlaceName, HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _placeName.SetAnchorsPreset(LayoutPreset.CenterTop);
        _placeName.GrowHorizontal = GrowDirection.Both;
        _placeName.OffsetTop = 96;
        _placeName.AddThemeFontSizeOverride("font_size", 28);
        _placeName.AddThemeColorOverride("font_color", Muted);
        Outlined(_placeName, 6);
        AddChild(_placeName);
        // The link state's pill, pinned to the top right corner.
        _linkPill = new PanelContainer { Name = "LinkPill", MouseFilter = MouseFilterEnum.Ignore };
        _linkPill.AddThemeStyleboxOverride("panel", PlateBox(10, 3));
        _linkPill.SetAnchorsPreset(LayoutPreset.TopRight);
        // Growing from the right edge makes a longer link string widen the pill leftward while its
        // right edge stays 14 pixels in from the screen edge.
        _linkPill.GrowHorizontal = GrowDirection.Begin;
        _linkPill.OffsetRight = _linkPill.OffsetLeft = -14;
        _linkPill.OffsetTop = 12;
        _link = new Label { Name = "Link", HorizontalAlignment = HorizontalAlignment.Right, MouseFilter = MouseFilterEnum.Ignore };
        _link.AddThemeFontSizeOverride("font_size", 13);
        _linkPill.AddChild(_link);
        AddChild(_linkPill);
    }
    private void BuildBars()
    {
        // The bars column: health, stamina and focus, stacked from the bottom.
        var bars = new VBoxContainer
        {
            Name = "Bars",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // These offsets are used only to seed the vitals row below; the column itself is then
        // reset to zero offsets because the row lays it out.
        bars.SetAnchorsPreset(LayoutPreset.CenterBottom);
        bars.GrowHorizontal = GrowDirection.Both;
        bars.GrowVertical = GrowDirection.Begin;
        bars.OffsetBottom = -(BarsTop - VitalsHeight);
        bars.OffsetTop = -BarsTop;
        bars.Alignment = BoxContainer.AlignmentMode.End;
        // Must run before the row reads Food, Runes, FocusRow, CapPill and Buffs from RuneFood.
        RuneFood.Build(BarWidth);
        // The order never rearranges itself: food, bars, runes.
        var vitalsRow = new HBoxContainer
        {
            Name = "VitalsRow",
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        vitalsRow.SetAnchorsPreset(LayoutPreset.CenterBottom);
        vitalsRow.GrowHorizontal = GrowDirection.Both;
        vitalsRow.GrowVertical = GrowDirection.Begin;
        vitalsRow.OffsetBottom = bars.OffsetBottom;
        vitalsRow.OffsetTop = bars.OffsetTop;
        vitalsRow.AddThemeConstantOverride("separation", 12);
        // The column is now laid out by the row, so its own offsets are cleared and it hugs the
        // row's bottom.
        bars.OffsetTop = bars.OffsetBottom = 0;
        bars.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
        vitalsRow.AddChild(new HudSlot(RuneFood.Food));
        vitalsRow.AddChild(bars);
        vitalsRow.AddChild(new HudSlot(RuneFood.Runes));
        AddChild(vitalsRow);
        // Non-persistent so the group tag isn't saved if the scene is packed.
        vitalsRow.AddToGroup("hud_dock", persistent: false);
        _vitalsRow = vitalsRow;
        bars.AddThemeConstantOverride("separation", 6);
        // Chip: a cream bar behind health, so fresh damage shows as the gap between the two.
        _chip = Bar("Chip", ChipFill, 100, 18, BarWidth);
        // Health sits inside the chip bar at full size with a clear background, so the chip's
        // cream shows only where it is ahead of health.
        _health = Bar("Health", HealthFill, 100, 18, BarWidth);
        _health.AddThemeStyleboxOverride("background", Box(Clear));
        _health.AddThemeStyleboxOverride("fill", Fill(HealthFill, HealthHi, 18));
        _health.SetAnchorsPreset(LayoutPreset.FullRect);
        // The health bar stops mouse input, unlike the other HUD nodes, so it receives the enter
        // and exit events below.
        _health.MouseFilter = MouseFilterEnum.Stop;
        _chip.AddChild(_health);
        _healthNumber = new Label { Name = "HealthNumber", HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _healthNumber.SetAnchorsPreset(LayoutPreset.FullRect);
        _healthNumber.OffsetRight = -8;
        _healthNumber.AddThemeFontSizeOverride("font_size", 13);
        _healthNumber.AddThemeColorOverride("font_color", Cream);
        Outlined(_healthNumber, 4);
        _health.AddChild(_healthNumber);
        // A read, not a control: hovering over the bar shows the number it's reading.
        _health.MouseEntered += () => _healthNumber.Visible = true;
        _health.MouseExited += () => _healthNumber.Visible = false;
        // Each vital names itself: a heart beside the health bar, a bolt beside the stamina bar.
        bars.AddChild(new HudSlot(VitalRow("HealthRow", VitalIcon.Kind.Heart, _chip)));
        // Stamina is drawn thinner than health, 11 pixels against 18, which also thins its fill
        // highlight to 3 pixels.
        _stamina = Bar("Stamina", StaminaFill, 100, 11, BarWidth);
        _stamina.AddThemeStyleboxOverride("fill", Fill(StaminaFill, StaminaHi, 11));
        _stamina.MouseFilter = MouseFilterEnum.Stop;
        // A hatched overlay filling the stamina bar; its value is the size of the stamina debt and
        // it is shown only in debt.
        _debt = new HatchBar { Name = "Debt", MaxValue = 100, Visible = false };
        _debt.SetAnchorsPreset(LayoutPreset.FullRect);
        _stamina.AddChild(_debt);
        _staminaRow = VitalRow("StaminaRow", VitalIcon.Kind.Bolt, _stamina);
        bars.AddChild(new HudSlot(_staminaRow));
        // The focus row sits under the stamina track.
        bars.AddChild(new HudSlot(RuneFood.FocusRow));
        BuildNotes();
    }
    private void BuildNotes()
    {
        _notes = new VBoxContainer
        {
            Name = "VitalsNotes",
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.End,
        };
        // Only anchored here; PlaceVitals sets its vertical offsets every frame so it sits just
        // above the vitals row's current top.
        _notes.SetAnchorsPreset(LayoutPreset.CenterBottom);
        _notes.GrowHorizontal = GrowDirection.Both;
        _notes.GrowVertical = GrowDirection.Begin;
        _notes.AddThemeConstantOverride("separation", 6);
        RuneFood.CapPill.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        // The cap's read comes first.
        _notes.AddChild(RuneFood.CapPill);
        // Buffs on the second shelf.
        _notes.AddChild(RuneFood.Buffs);
        // Plain text when a dodge isn't possible, so it reads without relying on color.
        _noDodge = new Label { Name = "NoDodge", Text = "No dodge", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _noDodge.AddThemeColorOverride("font_color", DebtFill);
        Outlined(_noDodge);
        _notes.AddChild(_noDodge);
        AddChild(_notes);
        // Non-persistent group membership, like the vitals row's.
        _notes.AddToGroup("hud_dock_fit", persistent: false);
    }
    /// <summary>
    /// Recomputes the vitals layout each frame so a change to QuickSlotsShown or to the row's
    /// content height is picked up without a rebuild.
    /// </summary>
    private void PlaceVitals()
    {
        // With quickslots shown, BarsTop is 16 + 70 + 72 = 158, so the row spans from 158 to 86
        // pixels above the bottom; without them, from 88 to 16.
        _vitalsRow.OffsetBottom = -(BarsTop - VitalsHeight);
        _vitalsRow.OffsetTop = -BarsTop;
        // Overflow is how much taller than 72 the row has grown, e.g. a 90 pixel row overflows by
        // 18; it never goes negative.
        var over = Math.Max(0, _vitalsRow.Size.Y - VitalsHeight);
        // Both offsets are pinned to one line and the stack grows upward from it, e.g. 158 + 18 +
        // 14 = 190 pixels above the bottom.
        _notes.OffsetBottom = _notes.OffsetTop = -(BarsTop + over + NotesGap);
        var notesH = _notes.GetCombinedMinimumSize().Y;
        // The notes' height joins the overflow only when the stack has content, so empty notes
        // don't reserve the 14 pixel gap.
        VitalsOverflow = over + (notesH > 0 ? NotesGap + notesH : 0);
        // Read from the row's size as laid out so far, so it can trail the row's true width by one
        // frame.
        VitalsHalfWidth = _vitalsRow.Size.X / 2;
    }
    /// <summary>The whole state, formatted for headless checks; the health bar's value and tooltip are
    /// read off the node itself.</summary>
    public string StateText() => $"in_world={Last.InWorld} health={Last.HealthPercent} bar={_health.Value} tip='{_health.TooltipText}' " +
                                 $"stamina={(Last.HasStamina ? Last.Stamina : -999)} debt={Last.InDebt} flash={Last.HitFlashPermille} monster_bars={_monsters.Count} " +
                                 $"chip={Last.ChipPercent} place={Last.PlaceNamePermille} no_dodge={Last.NoDodgePermille} rise_in={Last.RiseInMs} card={_card.Visible} killer='{_cardKiller.Text}' party='{(_cardParty.Visible ? _cardParty.Text : "")}' rise='{_cardRise.Text}' down={Last.Down} fade={Last.FadePermille} rtt={Last.RttMs} loss={Last.LossPercent} link={Last.Link} text='{_link.Text}'";

    /// <summary>
    /// The state drawn on the last frame, with any mock down override already applied.
    /// </summary>
    public HudState Last { get; private set; }
    public override void _Process(double delta)
    {
        PlaceVitals();
        var s = _model.Update(_host.Client, _host.NowMs);
        // While a mock down is set the player is forced down with the mock's rise countdown,
        // whatever the server reports.
        if (_fakeDown is { } fd) s = s with { Down = true, RiseInMs = fd.RiseInMs };
        Last = s;
        // The chip's parent is the health row built by VitalRow, so this hides the heart icon and
        // bars together outside the world.
        _chip.GetParent<Control>().Visible = s.InWorld;
        // Negative percentages are clamped to an empty bar; they also blank the tooltip below.
        _health.Value = Math.Max(0, s.HealthPercent);
        _chip.Value = Math.Max(0, s.ChipPercent);
        _placeName.Visible = s.PlaceNamePermille > 0;
        // The name fades in over the first 250 permille and is fully opaque above that, e.g. 125
        // gives alpha 0.5.
        _placeName.Modulate = new Color(1, 1, 1, Math.Min(1f, s.PlaceNamePermille / 250f));
        // Health max comes from the client's stats, clamped to fit an int, and is 100 until stats
        // arrive.
        var max = _host.Client is { HasStats: true } c ? (int)Math.Min(c.OwnStats.HealthMax, int.MaxValue) : 100;
        // The tooltip rebuilds absolute health from the percent, e.g. 40 percent of a 250 max
        // reads "100 / 250".
        _health.TooltipText = s.HealthPercent < 0 ? "" : $"{s.HealthPercent * max / 100} / {max}";
        _staminaRow.Visible = s.HasStamina;
        _debt.Visible = s.InDebt;
        if (s.HasStamina)
        {
            // The bar's top tracks the server's stamina cap, 100 until it is known.
            var cap = _host.Client?.StaminaCap is > 0 and var c0 ? c0 : 100;
            _stamina.MaxValue = cap;
            // Negative stamina is debt: the stamina bar empties and the hatch shows the debt, e.g.
            // -30 gives a stamina value of 0 and a debt value of 30 out of 100.
            _stamina.Value = Math.Max(0, s.Stamina);
            _debt.Value = Math.Max(0, -s.Stamina);
            _stamina.TooltipText = s.InDebt ? $"debt {-s.Stamina} / {100}" : $"{s.Stamina} / {cap}";
        }
        _linkPill.Visible = s.InWorld;
        // A negative round-trip time means no measurement yet, and the pill reads "connecting".
        _link.Text = s.RttMs < 0 ? "connecting" : $"{s.RttMs} ms  {s.LossPercent} % loss  {BuildText()}";
        // Any link quality other than good, fair or poor falls back to the muted color.
        _link.AddThemeColorOverride("font_color", s.Link switch { LinkQuality.Good => Good, LinkQuality.Fair => Fair, LinkQuality.Poor => Poor, _ => Muted });
        // Besides a live flash, the node is also kept visible while NetWorldView reports it is
        // warming up.
        _flash.Visible = s.HitFlashPermille > 0 || NetWorldView.WarmingUp;
        // One number flashes; the shader decides what the edges do with it, because the colors live there too.
        _flashMat.SetShaderParameter("strength", s.HitFlashPermille / 1000f);
        DrawMonsterBars(s.InWorld);
        // The rune and food widgets are told to be active only while in the world and not down.
        RuneFood.Update(s.InWorld && !s.Down);
        _fade.Visible = s.FadePermille > 0 || NetWorldView.WarmingUp;
        _fadeMat.SetShaderParameter("strength", s.FadePermille / 1000f);
        _noDodge.Visible = s.NoDodgePermille > 0;
        // Opacity tracks the permille directly, e.g. 250 gives alpha 0.25.
        _noDodge.Modulate = new Color(1, 1, 1, s.NoDodgePermille / 1000f);
        DrawDeathCard(s);
    }
    private void DrawDeathCard(HudState s)
    {
        // A mock down ignores the server's run state entirely; otherwise the client's run state
        // may still be null.
        var fakeRunState = _fakeDown is null ? _host.Client?.RunState : (RunStatePacket?)null;
        // The card shows while down unless the run state says the player is dead; a null run state
        // never hides it.
        _card.Visible = s.Down && fakeRunState?.Life != RunLife.Dead;
        if (!_card.Visible)
        {
            return;
        }
        // With a run state the line comes from localized text; otherwise it offers the rise key
        // once rising is allowed, or counts down rounding up, e.g. 1200 ms gives "Rising in 2 s".
        _cardRise.Text = fakeRunState is { } run ? RunRiseLine(run.Life, s.RiseInMs)
            : s.CanRise ? $"Press {_riseKey()} to rise" : $"Rising in {(s.RiseInMs + 999) / 1000} s";
        // The mock reviver wins; otherwise the name is looked up from the client, and with no
        // client there is none.
        var you = _fakeDown?.Reviver ?? (_host.Client is { } client ? ReviverName(client) : "");
        _cardParty.Visible = you.Length > 0;
        _cardParty.Text = you.Length > 0 ? you + " can revive you" : "";
        // Without a client the killer and hit lines keep their previous text.
        if (_host.Client is not { } c)
        {
            return;
        }
        // Returns the killer line and refills _deathHits, which the lines below read.
        var text = HudModel.DeathCard(c, _deathHits);
        // An empty killer line stays empty; otherwise the first hit's attack is appended after a
        // comma when there is one.
        _cardKiller.Text = text.Length == 0 ? "" : _deathHits.Count > 0 ? text + ", " + _deathHits[0].Attack : text;
        var list = new StringBuilder();
        foreach (var h in _deathHits)
        {
            if (list.Length > 0)
            {
                list.Append('\n');
            }
            // One line per hit, newline-separated, e.g. "-12  Bite (Wolf)".
            list.Append($"-{h.Damage}  {h.Attack} ({h.Source})");
        }
        _cardHits.Text = list.ToString();
    }
    private string RunRiseLine(RunLife life, int riseInMs)
    {
        // Milliseconds round up to whole seconds and never drop below zero, e.g. 1 ms gives 1 and
        // 0 ms gives 0.
        var secs = Math.Max(0, (riseInMs + 999) / 1000).ToString(CultureInfo.InvariantCulture);
        // Placeholders are replaced by ordinal text: {0} takes the rise key and {1} the seconds in
        // the second-wind line, while the bleeding line has only {0} for the seconds.
        return life == RunLife.SecondWindReady
            ? _text("descent.hud.second_wind").Replace("{0}", _riseKey(), StringComparison.Ordinal).Replace("{1}", secs, StringComparison.Ordinal)
            : _text("descent.hud.bleeding").Replace("{0}", secs, StringComparison.Ordinal);
    }
    private static string ReviverName(GameClient c)
    {
        var reviver = c.ReviverForOwn();
        // uint.MaxValue is the client's "no reviver" value, which leaves the party line empty and
        // hidden.
        if (reviver == uint.MaxValue)
        {
            return "";
        }
        // Falls back to a generic label when the reviver's appearance is unknown or has an empty
        // name.
        return (c.TryAppearance(reviver, out var who) && who.Name is { Length: > 0 } n ? n : null) ?? "A party member";
    }
    /// <summary>For the mock: show the death card as if the player were down, with `reviver` able to
    /// revive them and rising in `riseInMs`.</summary>
    public void FakeDown(string reviver, int riseInMs) => _fakeDown = (reviver, riseInMs);
    /// <summary>
    /// Returns the death card to the real client state from the next frame on.
    /// </summary>
    public void ClearFakeDown() => _fakeDown = null;
    private Label CardLabel(string text, int size)
    {
        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeColorOverride("font_color", Muted);
        label.AddThemeFontSizeOverride("font_size", size);
        return label;
    }
    private void DrawMonsterBars(bool inWorld)
    {
        _monsters.Clear();
        // When the camera is null no monsters are collected, so the loop below only hides bars and
        // never touches the camera.
        var camera = GetViewport().GetCamera3D();
        if (inWorld && camera is not null && _host.Client is { } c)
        {
            // Only called in the world with both a camera and a client; otherwise _monsters stays
            // empty and every pooled bar is hidden.
            HudModel.MonsterBars(c, _host.NowMs, _ids, _monsters);
        }
        // Grows the pool to the current count, naming each bar by its index; bars are never
        // removed.
        while (_monsterBars.Count < _monsters.Count)
        {
            var pip = Bar($"Monster{_monsterBars.Count}", HealthFill, 100, 6, 48);
            _monsterLayer.AddChild(pip);
            _monsterBars.Add(pip);
        }
        for (var i = 0; i < _monsterBars.Count; i++)
        {
            var pip = _monsterBars[i];
            if (i >= _monsters.Count)
            {
                pip.Visible = false;
                continue;
            }
            var m = _monsters[i];
            var anchor = WorldSpace.ToScene(m.X, m.Y) + new Vector3(0, MonsterBarHeightM, 0);
            // A point behind the camera would still unproject to a screen position, so those bars
            // are hidden instead.
            if (camera.IsPositionBehind(anchor))
            {
                pip.Visible = false;
                continue;
            }
            pip.Visible = true;
            pip.Value = m.HealthPercent;
            // Centers the bar on the projected anchor by subtracting half its size.
            pip.Position = camera.UnprojectPosition(anchor) - pip.Size / 2;
        }
    }
    internal static ProgressBar Bar(string name, Color fill, int max, int height, int width)
    {
        // The min size sets the bar's footprint; percentage text is off, and mouse input is
        // ignored unless a caller changes it.
        var bar = new ProgressBar { Name = name, MinValue = 0, MaxValue = max, ShowPercentage = false, CustomMinimumSize = new Vector2(width, height), MouseFilter = MouseFilterEnum.Ignore };
        bar.AddThemeStyleboxOverride("background", Box(BarBack));
        bar.AddThemeStyleboxOverride("fill", Box(fill));
        return bar;
    }
    /// <summary>The bar's shell: plate fill, dark rim, round ends.</summary>
    internal static StyleBoxFlat Track()
    {
        var s = new StyleBoxFlat { BgColor = Plate, BorderColor = Outline, AntiAliasing = true };
        s.SetBorderWidthAll(2);
        // A radius of 999 clamps to a full round end at any bar height.
        s.SetCornerRadiusAll(999);
        return s;
    }
    /// <summary>The fill: the bar's color with a blended highlight along its top edge.</summary>
    internal static StyleBoxFlat Fill(Color fill, Color hi, int height)
    {
        // The highlight is a blended top border a third of the bar's height and at least 2 pixels,
        // e.g. 18 gives 6 and 6 gives 2.
        var s = new StyleBoxFlat { BgColor = fill, BorderColor = hi, BorderBlend = true, AntiAliasing = true, BorderWidthTop = Math.Max(2, height / 3) };
        s.SetCornerRadiusAll(999);
        return s;
    }
    /// <summary>A bar worn as one row: an icon naming what it is, then the rimmed track beside it.</summary>
    internal static HBoxContainer VitalRow(string name, VitalIcon.Kind kind, ProgressBar bar)
    {
        var row = new HBoxContainer
        {
            Name = name,
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new VitalIcon(kind) { Name = name + "Icon" });
        // The track is the bar's background, so the fill draws over it.
        bar.AddThemeStyleboxOverride("background", Track());
        bar.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // The rim is the same track with no center, added as the bar's child so it draws on top of
        // the fill and frames it.
        var rim = new Panel { Name = "Rim", MouseFilter = MouseFilterEnum.Ignore };
        var ring = Track();
        ring.DrawCenter = false;
        rim.AddThemeStyleboxOverride("panel", ring);
        rim.SetAnchorsPreset(LayoutPreset.FullRect);
        bar.AddChild(rim);
        row.AddChild(bar);
        return row;
    }
    private static StyleBoxFlat Box(Color c)
    {
        // A flat rounded box in one color, used for plain bar backgrounds and fills and for the
        // health bar's clear background.
        return new StyleBoxFlat { BgColor = c, AntiAliasing = true, CornerRadiusTopLeft = 999, CornerRadiusTopRight = 999, CornerRadiusBottomLeft = 999, CornerRadiusBottomRight = 999 };
    }
    private static readonly Color HealthFill = new(0.78f, 0.22f, 0.16f);
    private static readonly Color HealthHi = new(0.9137255f, 0.44313726f, 0.3529412f);
    private static readonly Color ChipFill = new(0.96f, 0.88f, 0.78f, 0.9f);  // Inverted buff cream.
    private static readonly Color StaminaFill = new(0.86f, 0.74f, 0.38f);    // Gold.
    // A lighter gold for the fill's highlight, so it still reads as the same bar.
    private static readonly Color StaminaHi = new(0.9647059f, 0.8627451f, 0.5411765f);
    private static readonly Color DebtFill = new(0.85f, 0.12f, 0.08f);       // Crimson.
    private static readonly Color BarBack = new(0.12f, 0.10f, 0.09f, 0.75f);
    private static readonly Color Clear = new(0, 0, 0, 0);
    private static readonly Color Good = new(0.55f, 0.8f, 0.45f);
    private static readonly Color Fair = new(0.95f, 0.78f, 0.35f);
    private static readonly Color Poor = new(0.95f, 0.4f, 0.3f);
    private static readonly Color Muted = new(0.85f, 0.82f, 0.76f);
    /// <summary>The plate's colors, public so other HUD parts can match them.</summary>
    public static readonly Color Plate = new(0.13333334f, 0.10980392f, 0.09411765f, 0.74f);
    public static readonly Color PlateEdge = new(0.7882353f, 0.63529414f, 0.2901961f, 0.75f);
    private static readonly Color PlateShadow = new(0, 0, 0, 0.35f);
    public static readonly Color Outline = new(0.16470589f, 0.11372549f, 0.047058824f, 1f);
    public static readonly Color Cream = new(0.9647059f, 0.9372549f, 0.8745098f, 1f);
    /// <summary>
    /// Read by BarsTop, so changing it moves the vitals block and the prompt line on the next
    /// frame.
    /// </summary>
    public static bool QuickSlotsShown { get; set; } = true;
    /// <summary>Where the hit flash's edge begins, and how strong it peaks.</summary>
    public const float FlashClear = 0.88f;
    public const float FlashPeak = 0.3f;
    /// <summary>
    /// The edge shader measures each pixel's distance from the center as a 0 to 1 fraction of the
    /// half-extent on the nearer axis; with clear at 0.88 only the outer 12 percent tints, reaching
    /// alpha strength times peak at the very edge.
    /// </summary>
    private const string EdgeShader = """
shader_type canvas_item;
uniform float strength = 0.0;
uniform float clear = 0.8;
uniform float peak = 0.5;
void fragment() {
    vec2 d = abs(UV - 0.5) * 2.0;
    float edge = smoothstep(clear, 1.0, max(d.x, d.y));
    COLOR = vec4(0.85, 0.08, 0.04, edge * strength * peak);
}
""";
    /// <summary>
    /// The fade shader grays the screen with Rec. 601 luma weights toward a warm tint, darkens it
    /// to 80 percent, adds an aspect-corrected vignette, and blends from the live image by
    /// strength.
    /// </summary>
    private const string DeathShader = """
shader_type canvas_item;
uniform sampler2D screen : hint_screen_texture, filter_linear_mipmap;
uniform float strength = 0.0;
void fragment() {
    vec3 c = texture(screen, SCREEN_UV).rgb;
    float l = dot(c, vec3(0.299, 0.587, 0.114));
    vec3 look = mix(c, vec3(l) * vec3(1.0, 0.95, 0.88), 0.75) * 0.8;
    vec2 d = (SCREEN_UV - 0.5) * vec2(SCREEN_PIXEL_SIZE.y / SCREEN_PIXEL_SIZE.x, 1.0);
    look *= 1.0 - 0.6 * smoothstep(0.3, 0.85, length(d));
    COLOR = vec4(mix(c, look, strength), 1.0);
}
""";
    /// <summary>
    /// The hit flash's full-screen rect and its material, whose strength uniform is set each frame.
    /// </summary>
    private ColorRect _flash = null!;
    private ShaderMaterial _flashMat = null!;
    /// <summary>
    /// The death fade's full-screen rect and its material, driven by the model's fade permille.
    /// </summary>
    private ColorRect _fade = null!;
    private ShaderMaterial _fadeMat = null!;
    /// <summary>The death card's vertical anchor.</summary>
    private const float CardAnchorY = 0.6f;
    /// <summary>
    /// The card's headline label, created with the text "You fell".
    /// </summary>
    private Label _downText = null!;
}
