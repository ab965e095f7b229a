/*
 * Builds a camp shop window out of Godot controls and keeps it in step with a CampView. The
 * constructor creates every control once and keeps references in arrays indexed by offer (three),
 * pot (two) and slot (six). Show then fills those controls from a view and stores it in _view,
 * which the buy and chip handlers re-read before calling ICampActions. Buying while the slots are
 * full hides the shop and shows a replace panel, holding the offer in _replacing until a slot is
 * picked or the player keeps all. StateText expects Show to have run, since it passes _view with
 * the null-forgiving operator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Descent.Model;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.World.Ports;
using Godot;

namespace Calrivan.Client.Ui.Descent;

/// <summary>
/// The camp shop as a window: modifier offers, a reroll, and the shared pots to chip into.
/// </summary>
public partial class CampWindow : WindowContent
{
    /// <summary>
    /// Minimum pixel width shared by the wrapping labels and the pot bars, so text has a width to
    /// wrap at.
    /// </summary>
    private const float TextWidth = 300f;

    private readonly ILocalizer _text;
    private readonly ICampActions _actions;

    private readonly Label _embers;
    private readonly Button[] _buy;
    private readonly Label[] _offerName;
    private readonly Label[] _offerDoes;
    private readonly Button[] _chip;
    private readonly Label[] _potName;
    private readonly Label[] _potLine;
    private readonly ProgressBar[] _potBar;
    private readonly Label _slots;
    private readonly Label _status;

    private readonly VBoxContainer _shop;
    private readonly VBoxContainer _replace;
    private readonly Label _replaceLine;
    private readonly Button[] _slotButtons;

    /// <summary>
    /// The last view given to Show; while it is null, buy and chip presses do nothing.
    /// </summary>
    private CampView? _view;

    /// <summary>The offer being swapped, or -1 when the shop itself is showing.</summary>
    private int _replacing = -1;

    public CampWindow(ILocalizer text, ICampActions actions)
    {
        _text = text;
        _actions = actions;
        Name = nameof(CampWindow);
        WindowTag = "camp";
        Dockable = false;
        CanPin = false;

        _embers = new Label { Name = "Embers", ThemeTypeVariation = "Heading" };

        // The sizes are fixed here, and Show indexes v.Offers[0..2], v.Pots[0..1] and
        // v.Slots[0..5], so a view with fewer entries throws there.
        _buy = new Button[3];
        _offerName = new Label[3];
        _offerDoes = new Label[3];
        _chip = new Button[2];
        _potName = new Label[2];
        _potLine = new Label[2];
        _potBar = new ProgressBar[2];
        _slots = Wrapped("Slots", "LabelMuted");
        _status = Wrapped("Status", "");
        _shop = new VBoxContainer { Name = "Shop" };
        // The replace panel starts hidden; Buy and EndReplace swap it with _shop so only one of
        // the two shows at a time.
        _replace = new VBoxContainer { Name = "Replace", Visible = false };
        _replaceLine = Wrapped("ReplaceLine", "LabelMuted");
        _slotButtons = new Button[6];

        var column = new VBoxContainer { Name = "Column" };
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);

        var head = new HBoxContainer { Name = "Head" };
        head.AddChild(new Label
        {
            Name = "OffersTitle", Text = text.Get("descent.camp.offers"), ThemeTypeVariation = "Heading",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        });
        head.AddChild(_embers);
        column.AddChild(head);

        _shop.AddThemeConstantOverride("separation", 8);
        column.AddChild(_shop);
        // OfferRow assigns _offerName, _offerDoes and _buy at index k, which is why those arrays
        // are allocated above.
        for (var k = 0; k < 3; k++)
            _shop.AddChild(OfferRow(k));

        RerollButton = new Button
        {
            Name = "Reroll", ThemeTypeVariation = "SecondaryButton", SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
        };
        // The press is not checked against _view; only the Disabled state that Show sets gates it.
        RerollButton.Pressed += () => _actions.Reroll();
        _shop.AddChild(RerollButton);
        _shop.AddChild(_slots);
        _shop.AddChild(new HSeparator { Name = "Rule" });
        _shop.AddChild(new Label { Name = "PotTitle", Text = text.Get("descent.camp.pot"), ThemeTypeVariation = "Heading" });
        for (var k = 0; k < 2; k++)
            _shop.AddChild(PotRow(k));

        // ReplacePanel creates the six slot buttons that Show later labels, so it must run in the
        // constructor.
        column.AddChild(ReplacePanel());
        column.AddChild(_status);
        column.AddChild(Wrapped("Hint", "LabelMuted", text.Get("descent.camp.hint")));

        var buttons = new HBoxContainer { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.End };
        CloseButton = new Button { Name = "Close", Text = text.Get("descent.camp.close"), ThemeTypeVariation = "SecondaryButton" };
        // With no hosting frame the press does nothing.
        CloseButton.Pressed += () => Frame?.Close();
        buttons.AddChild(CloseButton);
        column.AddChild(buttons);

        // The status line stays hidden until ShowStatus receives a non-empty line.
        _status.Visible = false;

        // The window's floor follows what the column needs, so it fits its content while every
        // row still wraps.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        // Longer texts set by Show can raise the column's minimum, and this keeps the window's
        // floor in step.
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    /// The shop's reroll button.
    public Button RerollButton { get; }

    public Button CloseButton { get; }

    public Button BuyButton(int k) => _buy[k];
    public Button ChipButton(int k) => _chip[k];
    public Button SlotButton(int k) => _slotButtons[k];
    /// <summary>
    /// True from a full-build Buy until Replace or the keep-all button ends the choice.
    /// </summary>
    public bool Replacing => _replacing >= 0;

    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

    public override string Title => _text.Get("descent.camp.title");

    public override void OnShown()
    {
        base.OnShown();
        // Deferred to idle time, so focus is picked after the current call chain has finished.
        CallDeferred(MethodName.FocusFirst);
    }

    // --- For tests ---------------------------------------------------------------------------

    public string StateText() =>
        $"{CampRules.StateText(_view!)} replace={(Replacing ? _replacing : -1)} "
        + $"status='{(_status.Visible ? _status.Text : "")}'";

    // --- Rendering ---------------------------------------------------------------------------

    public void Show(CampView v)
    {
        // Invariant formatting keeps numbers the same whatever the player's culture.
        string Num(long n) => n.ToString(CultureInfo.InvariantCulture);

        _view = v;
        _embers.Text = _text.Get("descent.camp.embers", Num(v.Embers));

        for (var k = 0; k < 3; k++)
        {
            var offer = v.Offers[k];
            // An empty offer shows a dash; the unknown modifier key is looked up as it stands
            // rather than through RunCatalog.
            _offerName[k].Text = offer.Modifier is null ? "—" : _text.Get(offer.Modifier == "descent.mod.unknown" ? offer.Modifier : RunCatalog.ModifierNameKey(offer.Modifier));
            // Empty and unknown offers get no description line.
            _offerDoes[k].Text = offer.Modifier is null || offer.Modifier == "descent.mod.unknown" ? "" : _text.Get(RunCatalog.ModifierDoesKey(offer.Modifier));
            // Sold replaces the price text, while Disabled follows CanBuy on its own.
            _buy[k].Text = offer.Sold ? _text.Get("descent.camp.sold") : _text.Get("descent.camp.buy", Num(offer.Price));
            _buy[k].Disabled = !offer.CanBuy;
        }

        RerollButton.Text = _text.Get("descent.camp.reroll", Num(v.RerollPrice));
        RerollButton.Disabled = !v.CanReroll;

        var fitted = new List<string>();
        // Only filled slots are listed: with two of six filled, the line reads the count 2
        // followed by the two names joined with a comma.
        foreach (var slot in v.Slots)
            if (slot is not null)
                fitted.Add(_text.Get(slot == "descent.mod.unknown" ? slot : RunCatalog.ModifierNameKey(slot)));
        _slots.Text = _text.Get("descent.camp.slots", Num(fitted.Count))
                      + (fitted.Count > 0 ? ": " + string.Join(", ", fitted) : "");

        for (var k = 0; k < 2; k++)
            ShowPot(k, v.Pots[k]);

        // Runs over all six buttons, empty slots included, so the replace grid can offer any slot.
        for (var k = 0; k < _slotButtons.Length; k++)
        {
            var slot = v.Slots[k];
            _slotButtons[k].Text = slot is not null ? _text.Get(slot == "descent.mod.unknown" ? slot : RunCatalog.ModifierNameKey(slot)) : _text.Get("descent.camp.empty");
        }

        // Only a closed camp sets status here; an open view leaves any earlier status line as it
        // was.
        if (!v.Open)
            ShowStatus(_text.Get("descent.camp.closed"));

        // A row just disabled retires its button, and focus pointed at a disabled button reads as
        // nothing happening. Land it somewhere doable.
        if (GetViewport()?.GuiGetFocusOwner() is Button focused && focused.Disabled)
            FocusFirst();
    }

    /// <summary>
    /// CampRules maps the reject code to a localization key.
    /// </summary>
    public void ShowReject(string code) => ShowStatus(_text.Get(CampRules.RejectKey(code)));

    private void ShowStatus(string line)
    {
        _status.Text = line;
        // An empty line hides the label rather than leaving a blank row.
        _status.Visible = line.Length > 0;
    }

    // --- Controls ----------------------------------------------------------------------------

    private void ShowPot(int k, CampPotView p)
    {
        string Num(long n) => n.ToString(CultureInfo.InvariantCulture);

        _potName[k].Text = p.Buy == PotBuy.None ? "—" : _text.Get(CampRules.PotKey(p.Buy));
        // The floor of 1 keeps the bar's range valid when the price is 0.
        _potBar[k].MaxValue = Math.Max(1, p.Price);
        _potBar[k].Value = p.Filled;
        _potLine[k].Text = _text.Get("descent.camp.pot_line", Num(p.Filled), Num(p.Price), Num(p.Given));
        _chip[k].Text = p.Bought ? _text.Get("descent.camp.bought") : _text.Get("descent.camp.chip", Num(p.ChipAmount));
        _chip[k].Disabled = !p.CanChip;
    }

    private void Buy(int offer)
    {
        var v = _view;
        // Rechecks against the last view, because a press can arrive before the button's state is
        // refreshed.
        if (v is null || !v.Offers[offer].CanBuy) return;

        // With room in the build, the offer is bought at once with no slot choice.
        if (!v.SlotsFull)
        {
            _actions.Buy(offer, 255);
            return;
        }

        // The build is full: ask which modifier the new one replaces instead of dropping one.
        _replacing = offer;
        // Reuses the name Show rendered for this offer, so the prompt matches the row.
        _replaceLine.Text = _text.Get("descent.camp.replace_line", _offerName[offer].Text);
        _shop.Visible = false;
        _replace.Visible = true;
        // Focus moves into the slot grid, since the shop buttons are now hidden.
        _slotButtons[0].CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Replace(int slot)
    {
        // Read before EndReplace resets _replacing to -1.
        var offer = _replacing;
        EndReplace();
        if (offer >= 0)
            _actions.Buy(offer, slot);
    }

    /// <summary>
    /// Restores the shop and sends focus back to the offer's buy button, or to reroll when no offer
    /// was pending.
    /// </summary>
    private void EndReplace()
    {
        var offer = _replacing;
        _replacing = -1;
        _replace.Visible = false;
        _shop.Visible = true;
        (offer >= 0 ? _buy[offer] : RerollButton).CallDeferred(Control.MethodName.GrabFocus);
    }

    /// Focus goes somewhere useful the moment the window opens: an offer, else a chip, else
    /// reroll, else close.
    private void FocusFirst()
    {
        // While a slot choice is pending, focus stays in the replace panel.
        if (Replacing) return;
        for (var k = 0; k < 3; k++)
            if (!_buy[k].Disabled) { _buy[k].GrabFocus(); return; }
        // Falls back to reroll when it is enabled, else to close, which is never disabled here.
        for (var k = 0; k < 2; k++)
            if (!_chip[k].Disabled) { _chip[k].GrabFocus(); return; }
        (RerollButton.Disabled ? CloseButton : RerollButton).GrabFocus();
    }

    // --- Construction ------------------------------------------------------------------------

    private Control OfferRow(int k)
    {
        var row = new HBoxContainer { Name = "Offer_" + k.ToString(CultureInfo.InvariantCulture) };
        row.AddThemeConstantOverride("separation", 10);

        var words = new VBoxContainer { Name = "Words", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        words.AddChild(_offerName[k] = new Label { Name = "Name" });
        words.AddChild(_offerDoes[k] = Wrapped("Does", "LabelMuted"));
        row.AddChild(words);

        // A per-row copy, so each handler keeps its own index rather than the loop variable.
        var offer = k;
        row.AddChild(_buy[k] = new Button
        {
            Name = "Buy", CustomMinimumSize = new Vector2(110, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        _buy[k].Pressed += () => Buy(offer);
        return row;
    }

    private Control PotRow(int k)
    {
        var row = new HBoxContainer { Name = "Pot_" + k.ToString(CultureInfo.InvariantCulture) };
        row.AddThemeConstantOverride("separation", 10);

        var words = new VBoxContainer { Name = "Words", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        words.AddChild(_potName[k] = new Label { Name = "Name" });
        words.AddChild(_potBar[k] = new ProgressBar
        {
            Name = "Fill", ShowPercentage = false, CustomMinimumSize = new Vector2(TextWidth, 8),
        });
        words.AddChild(_potLine[k] = new Label { Name = "Line", ThemeTypeVariation = "LabelMuted" });
        row.AddChild(words);

        var pot = k;
        row.AddChild(_chip[k] = new Button
        {
            Name = "Chip", CustomMinimumSize = new Vector2(110, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        // The chip amount is read from the view at press time, not when the row was built.
        _chip[k].Pressed += () =>
        {
            var v = _view;
            if (v is not null && v.Pots[pot].CanChip)
                _actions.ChipIn(pot, v.Pots[pot].ChipAmount);
        };
        return row;
    }

    private Control ReplacePanel()
    {
        _replace.AddThemeConstantOverride("separation", 6);
        _replace.AddChild(new Label { Name = "ReplaceTitle", Text = _text.Get("descent.camp.replace_title"), ThemeTypeVariation = "Heading" });
        _replace.AddChild(_replaceLine);

        // A grid, two wide, so the six slots stay within the column.
        var grid = new GridContainer { Name = "SlotGrid", Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        // Button k stands for v.Slots[k] in Show and is passed as the slot to Replace.
        for (var k = 0; k < _slotButtons.Length; k++)
        {
            var slot = k;
            _slotButtons[k] = new Button { Name = "Slot_" + k.ToString(CultureInfo.InvariantCulture), CustomMinimumSize = new Vector2(150, 0) };
            _slotButtons[k].Pressed += () => Replace(slot);
            grid.AddChild(_slotButtons[k]);
        }
        _replace.AddChild(grid);

        var keep = new Button { Name = "KeepAll", Text = _text.Get("descent.camp.replace_cancel"), ThemeTypeVariation = "SecondaryButton", SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd };
        // Keeping all ends the choice without buying anything.
        keep.Pressed += EndReplace;
        _replace.AddChild(keep);
        return _replace;
    }

    /// A label that WRAPS, at a MINIMUM width: a wrapping Label needs real width to wrap at all,
    /// and a minimum rather than a fixed size still lets it grow with a wider window.
    private static Label Wrapped(string name, string variation, string text = "")
    {
        var label = new Label { Name = name, Text = text, ThemeTypeVariation = variation };
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Auto-wrap alone does nothing without width, hence the minimum on top of WordSmart.
        label.CustomMinimumSize = new Vector2(TextWidth, 0);
        return label;
    }
}
