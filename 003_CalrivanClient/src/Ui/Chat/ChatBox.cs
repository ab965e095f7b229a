using System;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.UiShell.Theme;
using Calrivan.ClientCore;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
namespace Calrivan.Client.Ui.Chat;
/// <summary>
/// The chat's window on the HUD, and its three states. Off, it is lines
/// floating over the world, fading as the text behind them scrolls away.
/// Appended text resets the timer and brightness, because a shout after a
/// minute of quiet is the message the reader is waiting for.
/// Expanded, it is a plate (`ChatPanel`) carrying the history in an
/// identity, the channel row, and the wire's verbs; Collapse goes back to
/// the lines overlay. A `/` from the world lands on the input with `/` in it.
/// </summary>
public partial class ChatBox : PanelContainer
{
    /// <summary>How many rows the overlay shows.</summary>
    public const int ShownRows = 6;

    public const float Width = 336f;

    /// <summary>The plate's stone core alpha (cave §0a): keep the cool cave
    /// stroke crisp over busy terrain. The hairline and the lit bevel keep
    /// their own tint in <c>UiSkin</c> (r/g/b untouched), so only this core
    /// trims toward the shared 0.60–0.75 band and the other chrome holds.</summary>
    private const float PlateAlpha = 0.7f;
    public const float Margin = 16f;
    private const double FadeS = 1.5;

    private readonly ChatViewModel _model;
    private readonly VBoxContainer _log;
    private readonly HBoxContainer _inputRow;
    private readonly Label _channel;
    // Saved and restored with the script's state on a reload, so the fade
    // never restarts on a swap+restore.
    private double _idleS;

    public ChatBox(ChatViewModel model, ILocalizer text, IEscapeHierarchy escape)
    {
        _model = model;
        Name = "ChatBox";
        // The lines overlay surrenders every click; Expand turns the plate on.
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(Width, 0);

        var column = new VBoxContainer { Name = "Column", MouseFilter = MouseFilterEnum.Ignore };
        Panel = new ChatPanel(model, text, escape);
        column.AddChild(Panel);
        _log = new VBoxContainer { Name = "Log", MouseFilter = MouseFilterEnum.Ignore };
        column.AddChild(_log);
        _inputRow = new HBoxContainer { Name = "InputRow", Visible = false };
        _channel = new Label { Name = "Channel" };
        _inputRow.AddChild(_channel);
        Field = new LineEdit { Name = "Field", MaxLength = 201, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Field.TextSubmitted += Submit;
        // Esc or a click away moves focus off the field; the row closes a frame later.
        Field.FocusExited += CloseIfUnfocusedDeferred;
        _inputRow.AddChild(Field);
        column.AddChild(_inputRow);
        AddChild(column);

        // Unhooked in _ExitTree.
        _model.Changed += Sync;
        _model.Source.LineAdded += OnLine;
        Sync();
    }

    public LineEdit Field { get; }
    public ChatPanel Panel { get; }
    public bool IsOpen => _inputRow.Visible;
    public bool IsExpanded => Panel.Visible;
    /// <summary>Seconds of silence before the box starts to fade (tutorial overlay
    /// widens it so the seed text stays long enough to read).</summary>
    public double FadeAfterS { get; set; } = 6.0;
    /// <summary>The box's current fade alpha.</summary>
    public float Opacity => Modulate.A;
    /// <summary>The lines become a chat: the same window, carrying an
    /// identity, the channel row, and the verbs the server knows.</summary>
    public void Expand()
    {
        if (IsExpanded) return;
        // Expanding drops the input row first, clearing its text and focus.
        Close();
        Panel.Visible = true;
        _log.Visible = false;
        // Lines are rendered <b>ignore</b> (`ChatBubble.Line`: the map behind
        // them surrenders no clicks), but the plate takes clicks on purpose —
        // it is the interaction surface. Flip back on Collapse, or the lines
        // overlay would stay hidden <i>and</i> dead.
        MouseFilter = MouseFilterEnum.Stop;
        Wake();
        Sync();
        Panel.OnShown();
    }

    /// <summary>Back to the lines.</summary>
    public void Collapse()
    {
        if (!IsExpanded) return;
        // Read the focus owner before the plate hides: if the plate still
        // owns it, it is released once the plate is gone — never over a
        // click that moved focus off.
        var owner = GetViewport()?.GuiGetFocusOwner();
        Panel.OnHidden();
        Panel.Visible = false;
        _log.Visible = true;
        // Ignore everything under or outside it, mouse only: a plate left on
        // Stop would soak its whole rect once hidden.
        MouseFilter = MouseFilterEnum.Ignore;
        // Only focus held inside this box is released. Focus already moved elsewhere is left
        // alone.
        if (owner != null && IsAncestorOf(owner)) owner.ReleaseFocus();
        Wake();
        Sync();
    }

    public override void _Draw()
    {
        // Nothing to draw unless the worn skin is on; otherwise the stock
        // panel StyleBox paints alone.
        if (UiSkin.Worn(this))
        {
            var stone = GetThemeStylebox("panel") as StyleBoxFlat;
            // The trim follows the panel's top-left corner radius, 0 when it has none.
            UiSkin.DrawTrim(this, new Rect2(Vector2.Zero, Size), stone?.CornerRadiusTopLeft ?? 0);
        }
    }

    public override void _Process(double delta)
    {
        // Lines are a window's notice, never a cover: every corner it owns
        // shrinks against the menu rail first (HudDock.ShrinkCorner).
        HudDock.ShrinkCorner(this, false, false);
        // The bottom offset is negative, lifting the box above the corner the dock reserves.
        OffsetBottom = -HudDock.CornerBottom(GetGlobalRect(), Margin);
        // While typing or expanded, the box stays at full alpha and the idle timer is held at 0.
        if (IsOpen || IsExpanded) { Wake(); return; }
        _idleS += delta;
        // Fades over FadeS once FadeAfterS of quiet has passed; alpha
        // clamps at 0.
        double alpha = 1.0 - ((_idleS - FadeAfterS) / FadeS);
        Modulate = new Color(1, 1, 1, (float)Math.Clamp(alpha, 0.0, 1.0));
    }

    /// <summary>'/' from the world. Ignored while typing: the caret consumes
    /// its own input, and a bare '/' in a declaration is wanted too.</summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Releases and key repeats are ignored, so holding '/' opens the row once.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo) return;
        if (IsOpen || IsExpanded) return;
        // Any focused control keeps its own '/'.
        if (key.Unicode != '/' || GetViewport()?.GuiGetFocusOwner() is not null) return;
        // Marked handled so no later handler also reacts. The '/' reaches the field through Open's
        // text, not through this event.
        GetViewport().SetInputAsHandled();
        Open("/");
    }

    private void Wake()
    {
        _idleS = 0;
        Modulate = Colors.White;
    }

    public event System.Action<ChatRow, Control> ActionsRequested;

    public override void _ExitTree()
    {
        // Unhooked here so model and source events stop reaching this node once it leaves the
        // tree.
        _model.Changed -= Sync;
        _model.Source.LineAdded -= OnLine;
    }

    private void OnLine(ChatLine _) => Wake();

    // — Console readbacks.

    /// <summary>closed | open | expanded — what the Godot eyes read, so a bot
    /// records facts instead of diffing screenshots.</summary>
    public string StateText() => _model.StateText();
    public bool HasLine(int kind, string name, string text) => _model.HasLine(kind, name, text);
    public bool HasLog(string kind, string text) => _model.HasLog(kind, text);

    /// <summary>
    /// Open the input, carrying what was typed (for '/' handoff).
    /// </summary>
    public void Open(string typed = "")
    {
        // Opening while already open keeps the current text instead of overwriting it with the
        // handoff.
        if (IsOpen) return;
        // The lines are a field of view over the world: a caller reaching
        // for the row through `Open` is reaching past their visibility, so
        // the box becomes what it always is whole — a chat.
        Collapse();
        _inputRow.Visible = true;
        Wake();
        // Sync runs after the row is shown, so IsOpen is true and actionable lines are rebuilt to
        // take clicks.
        Sync();
        Field.Text = typed;
        // The caret goes after the handed-off text, so typing continues after the '/'.
        Field.CaretColumn = typed.Length;
        Field.GrabFocus();
    }

    public void Close()
    {
        if (!IsOpen) return;
        _inputRow.Visible = false;
        // Closing discards any unsent text.
        Field.Clear();
        // Release for every way in. `Open` takes focus always, but UI is not
        // the only caller: a focus Close never released would leave the
        // caret holding the row.
        if (Field.HasFocus()) Field.ReleaseFocus();
        Sync();
    }
    /// <summary>
    /// Submit and Esc both end on the same check, one frame later:
    /// focus that stayed in the field closes nothing; focus that moved
    /// elsewhere closes the row. Deferred because grabs and releases
    /// resolve at the frame's end — a click inside the box must not
    /// grab the field back between the check and the resolution.
    /// </summary>
    private void CloseIfUnfocused()
    {
        if (IsOpen && !Field.HasFocus()) Close();
    }
    private void CloseIfUnfocusedDeferred() => Callable.From(CloseIfUnfocused).CallDeferred();
    private void Submit(string text)
    {
        // The row closes after every submit, and Close clears the field.
        _model.Submit(text);
        Close();
    }

    // — Rendering (plain; doc §11.5 theme tokens tune via the skin) ——

    /// <summary>
    /// Repaint from the model: the channel label, and the last
    /// <see cref="ShownRows"/> rows rebuilt as fresh labels.
    /// </summary>
    private void Sync()
    {
        if (!GodotObject.IsInstanceValid(this)) return;   // an editor-plate countdown past scene exit
        _channel.Text = _model.ChannelLabel;
        // Removing children before QueueFree keeps old labels, which are still alive until frame
        // end, out of the log. This lets the new "LineN" names stay unique.
        foreach (Node old in _log.GetChildren(false)) { _log.RemoveChild(old); old.QueueFree(); }
        // Only the last ShownRows rows show.
        var rows = _model.Rows();
        // With 10 rows, start is 4 and rows 4–9 show. With 6 or fewer, start is 0.
        int start = Math.Max(0, rows.Count - ShownRows);
        // The index is the row's position in the model, not its slot in the overlay.
        for (int i = start; i < rows.Count; i++) _log.AddChild(Line(rows[i], i), false, Node.InternalMode.Disabled);
        // When closed, collapsed and without rows, the whole box is hidden.
        Visible = IsOpen || IsExpanded || rows.Count > 0;
    }

    private Label Line(ChatRow row, int index)
    {
        var label = new Label
        {
            Name = "Line" + index,
            Text = row.Text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(320, 0),
            MouseFilter = IsOpen && row.CanAct ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore,
        };
        label.AddThemeColorOverride("font_color", ChatColours.Of(this, row.ColourToken));
        if (row.CanAct) label.GuiInput += e =>
        {
            // Only a right-button press opens the actions.
            if (e is not InputEventMouseButton b || !b.Pressed || b.ButtonIndex != MouseButton.Right) return;
            // Accepted so the click does not also reach controls or the world beneath.
            label.AcceptEvent();
            ActionsRequested?.Invoke(row, label);
        };
        return label;
    }
}

/// <summary>
/// The chat's colours: a theme's <c>Tokens</c> colour wins when the theme
/// names the token; otherwise each semantic role keeps its cave ink.
/// </summary>
public static class ChatColours
{
    /// <summary>The token's colour: the theme's <c>Tokens</c> entry (dashes read
    /// as underscores) when present, else the built-in ink for the role, and
    /// the body ink for any token the table does not know.</summary>
    public static Color Of(Control control, string token)
    {
        // Dashes map to underscores only for the theme lookup. The fallback switch matches the
        // dashed token, so "quest-ink" is looked up as "quest_ink".
        var owned = token.Replace('-', '_');
        if (control.HasThemeColor(owned, "Tokens")) return control.GetThemeColor(owned, "Tokens");
        return token switch
        {
            "good" => new Color("0d6a62"),
            "quest-ink" => new Color("6f4d0c"),
            "attention" => new Color("875000"),
            "bad" => new Color("9e2f29"),
            "ink-muted" => new Color("5f4c38"),
            _ => new Color("33261a"),
        };
    }
}
