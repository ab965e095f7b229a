using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Reactive;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Board;

/// <summary>
/// The BOARD window—cards with request IDs, names, acceptance state, and actions (`requirements.md`).  One note
/// covers all cards.  The close button asks — it never closes the window itself — and closing ends the look.
/// </summary>
public partial class BoardWindow : WindowContent
{
    /// <summary>Supply screen placement is below the model bar.</summary>
    public const float PositionY = 0.62f;

    private const int Width = 460;
    /// <summary>
    /// NewCard adds Title, Poster, Step and Reward before the action button, so the button is child
    /// 4; reordering NewCard breaks ActionOf.
    /// </summary>
    private const int ActionIndex = 4;

    private readonly ILocalizer _text;
    private readonly VBoxContainer _column;
    private readonly VBoxContainer _cards;
    private readonly Label _rested;
    private readonly Button _close;
    private readonly KeyedRows<BoardCardView, PanelContainer> _rows;
    private readonly List<Button> _buttons = new();
    private BoardModel _model;

    /// <param name="model">The board to show.</param>
    /// <param name="text">Lines for the template keys.</param>
    public BoardWindow(BoardModel model, ILocalizer text)
    {
        _model = model;
        _text = text;
        Name = "BoardWindow";
        WindowTag = "board";
        Dockable = false;
        CanPin = false;

        _column = new VBoxContainer { Name = "Column", CustomMinimumSize = new Vector2(Width, 0) };
        _cards = new VBoxContainer { Name = "Cards" };
        _column.AddThemeConstantOverride("separation", Spacing.Default(3));
        _cards.AddThemeConstantOverride("separation", Spacing.Default(3));
        AddChild(_column);
        _rested = Text("Rested", "", dim: true);
        _column.AddChild(_rested);
        _column.AddChild(_cards);

        // Rows are keyed by request id, so a row is reused while its request stays listed.
        // FillCard must therefore reset every field, because a reused row may still show an older
        // action or state.
        _rows = new KeyedRows<BoardCardView, PanelContainer>(
            _cards,
            c => c.Request.ToString(CultureInfo.InvariantCulture),
            NewCard,
            FillCard);

        // Close is added after the cards container, so it sits below every card, and Sync always
        // puts it last in the tab ring.
        _close = NewButton(_column, "Close", text.Get("ui.board.close"), () => Closed?.Invoke(), secondary: true);

        Sync();
        // The window's minimum follows the column. The column can grow later as cards are added or
        // text wraps, so the handler below keeps the two matched.
        CustomMinimumSize = _column.GetCombinedMinimumSize();
        _column.MinimumSizeChanged += () => CustomMinimumSize = _column.GetCombinedMinimumSize();
    }

    /// <summary>One take button was pressed, naming its request.</summary>
    public event Action<int>? Take;

    /// <summary>One turn-in button was pressed, naming its request.</summary>
    public event Action<int>? TurnIn;

    /// <summary>The player closed the window.  The part decides what a close asks of the network.</summary>
    public event Action? Closed;

    /// <summary>The shown model.</summary>
    public BoardModel Model => _model;

    /// <summary>The live buttons in tab order — the visible actions, then Close.</summary>
    public IReadOnlyList<Button> Buttons => _buttons;

    public override WindowSettings Settings =>
        WindowFit.ContentSized(base.Settings) with { DefaultPositionY = PositionY };
    public override string Title => _text.Get(_model.NameKey);

    /// <summary>First-focus rule, as for every window: focus the first real action.</summary>
    public override void OnShown()
    {
        base.OnShown();
        FocusFirst();
    }

    /// <summary>Show another board in place; focus stays where the player has it.</summary>
    public void Show(BoardModel model)
    {
        _model = model;
        Sync();
        // While open, leave focus where the player has it unless it has fallen off the board.
        if (Frame is not null
            && (GetViewport()?.GuiGetFocusOwner() is not Button focused || !_buttons.Contains(focused)))
        {
            FocusFirst();
        }
    }

    // ------------------------------------------------------------------

    /// <summary>Rebind from the model: cards, note, buttons.  Keys match `KeyedRows` and the actions' requests.</summary>
    private void Sync()
    {
        // A zero or negative percentage shows the not-rested line.
        _rested.Text = _model.RestedPct > 0
            ? _text.Get("ui.board.rested", _model.RestedPct.ToString(CultureInfo.InvariantCulture))
            : _text.Get("ui.board.not_rested");

        _rows.Show(_model.Cards);

        // The ring is rebuilt on every Sync in row order and skips hidden actions. Close is always
        // appended, so the list is never empty and focus falls to Close when no card offers an
        // action.
        _buttons.Clear();
        foreach (var row in _rows.Rows)
        {
            if (ActionOf(row) is { Visible: true } action) _buttons.Add(action);
        }
        _buttons.Add(_close);
    }

    /// <summary>A card row: its make-up named by key, its actions below.</summary>
    private PanelContainer NewCard(BoardCardView c)
    {
        var card = new PanelContainer { Name = "Card" + c.Request.ToString(CultureInfo.InvariantCulture) };
        card.ThemeTypeVariation = "ReadoutWell";
        var box = new VBoxContainer { Name = "Box" };
        box.AddThemeConstantOverride("separation", Spacing.Default(1));
        card.AddChild(box);

        box.AddChild(Text("Title", "", heading: true));
        box.AddChild(Text("Poster", "", dim: true));
        box.AddChild(Text("Step", ""));
        box.AddChild(Text("Reward", ""));

        // The closure captures the request this row was made for. That stays correct because rows
        // are keyed by the same request.
        var request = c.Request;
        NewButton(box, "Action", "", () => Press(request));

        box.AddChild(Text("State", "", dim: true));
        return card;
    }

    /// <summary>Fill one card row.  The buttons are renamed to their own request so any children of the
    /// list can still tell two requests apart.</summary>
    private void FillCard(PanelContainer card, BoardCardView c)
    {
        var box = card.GetNode<VBoxContainer>("Box");
        var request = c.Request.ToString(CultureInfo.InvariantCulture);
        box.GetNode<Label>("Title").Text = _text.Get(c.TitleKey);
        box.GetNode<Label>("Poster").Text = _text.Get("ui.board.poster", _text.Get(c.PosterKey), c.Minutes.ToString(CultureInfo.InvariantCulture));

        var step = box.GetNode<Label>("Step");
        // An empty step key hides the line instead of looking up a blank key.
        step.Visible = c.StepKey.Length > 0;
        step.Text = step.Visible ? _text.Get(c.StepKey) : "";

        var reward = box.GetNode<Label>("Reward");
        reward.Text = _text.Get("ui.board.reward", BoardModel.Coins(c.Coins), c.Xp.ToString(CultureInfo.InvariantCulture));

        var action = ActionOf(card);
        // Renaming to Take12 or TurnIn12 lets StateText and tests tell the buttons of different
        // requests apart.
        action.Visible = c.Action != BoardAction.None;
        if (c.Action == BoardAction.Take) { action.Name = "Take" + request; action.Text = _text.Get("ui.board.take"); }
        if (c.Action == BoardAction.TurnIn) { action.Name = "TurnIn" + request; action.Text = _text.Get("ui.board.turn_in"); }

        var state = box.GetNode<Label>("State");
        // For each card, exactly one of the action button and the state line is visible.
        state.Visible = c.Action == BoardAction.None;
        state.Text = state.Visible ? _text.Get(c.StateKey) : "";
    }

    /// <summary>The action is always the fifth child of the card's box.</summary>
    private static Button ActionOf(PanelContainer card) => card.GetNode("Box").GetChild<Button>(ActionIndex);

    private void Press(int request)
    {
        foreach (var c in _model.Cards)
        {
            // Press reads the action from the current model, not from the button's label. A
            // request that is no longer listed raises nothing, and only the first match counts.
            if (c.Request != request) continue;
            if (c.Action == BoardAction.Take) Take?.Invoke(request);
            else if (c.Action == BoardAction.TurnIn) TurnIn?.Invoke(request);
            return;
        }
    }

    /// <summary>
    /// If both flags are set, heading wins over dim.
    /// </summary>
    private static Label Text(string name, string text, bool dim = false, bool heading = false) => new()
    {
        Name = name,
        Text = text,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        CustomMinimumSize = new Vector2(Width - Spacing.Default(5), 0),
        ThemeTypeVariation = heading ? "SectionHead" : dim ? "LabelMuted" : "",
    };

    private static Button NewButton(Container box, string name, string text, Action pressed, bool secondary = false)
    {
        var button = new Button { Name = name, Text = text, Alignment = HorizontalAlignment.Left, ThemeTypeVariation = secondary ? "SecondaryButton" : "" };
        button.FocusMode = FocusModeEnum.All;
        button.Pressed += pressed;
        box.AddChild(button);
        return button;
    }

    private void FocusFirst()
    {
        // Deferred so the grab runs after this frame's tree changes, including when called from
        // the constructor path or Show.
        if (_buttons.Count > 0) _buttons[0].CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>A line of state: shown board, rest, cards, tab ring, focus.</summary>
    public string StateText()
    {
        var names = new List<string>();
        foreach (var button in _buttons) names.Add(button.Name);
        var rows = new List<string>();
        foreach (var c in _model.Cards) rows.Add((c.Action == BoardAction.Take ? "Take" : c.Action == BoardAction.TurnIn ? "TurnIn" : "State") + c.Request);
        // Focus is reported only when one of this window's own buttons holds it; anything else
        // reads "-".
        var focus = GetViewport()?.GuiGetFocusOwner() is Button b && _buttons.Contains(b) ? b.Name.ToString() : "-";
        return $"board={_model.Entry.Board} rested={_model.RestedPct} cards={string.Join(",", rows)} buttons={string.Join(",", names)} focus={focus}";
    }
}
