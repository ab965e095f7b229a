using Godot;
using Calrivan.Client.Localization.Format;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Feedback.Model;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// The cause tooltip (DESIGN.md "Readouts — cost and income").
///
/// It opens on hover or focus without a click, only on readouts that carry a CauseReport, and pins
/// on click — pinning is what completes it into a link to the statement that already exists. Every
/// line of its content is composed by CauseTooltipContent.Build; the view only shows it.
///
/// One instance serves the whole shell. Whether it shows and where it sits are the whole of its
/// state: ShowCause shows it, HideCause does not, and when its anchor leaves the tree it follows
/// the anchor out rather than waiting to be told.
/// </summary>
public partial class CauseTooltipView : Control, ICauseTooltips
{
    private readonly FeedbackServices _services;

    private readonly PanelContainer _panel;
    private readonly Label _value;
    private readonly Label _change;
    private readonly GridContainer _lines;
    private readonly Label _more;
    private readonly Label _sentence;
    private readonly ColorRect _divider;
    private readonly Label _footer;

    /// <summary>The readout the plate is shown for, null while it is hidden.</summary>
    private Control _anchor;
    private CauseOpenTarget _target;

    /// <summary>What it was built from.</summary>
    public CauseTooltipModel Model { get; private set; }

    public CauseTooltipTunables Tunables { get; }

    /// <summary>The shared plain-tooltip card, hidden the moment this one explains something else.</summary>
    public System.Action HidePlainTooltip { get; set; }

    /// <summary>
    /// The composition root's Inspector, reached lazily — this view is constructed before it exists.
    /// When it yields none, the open does nothing: the chip is informational, never a new way in.
    /// </summary>
    public System.Func<IInspectorHost> Inspector { get; set; } = () => null;

    /// <summary>The plate this view answers with — the what-if controller listens here.</summary>
    public PanelContainer Plate => _panel;

    /// <summary>The open action the plate is currently armed with, null when it is not a link.</summary>
    public CauseOpenTarget Target => _target;

    /// <summary>True while the plate is up for this anchor — the open path asks before stealing focus.</summary>
    public bool ShowsFor(Control anchor) => _panel.Visible && _anchor == anchor;

    /// <summary>
    /// The view itself stays visible, and only the panel shows or hides, so the interface reports
    /// the panel.
    /// </summary>
    bool ICauseTooltips.Visible => _panel.Visible;

    public void ShowCause(CauseReport report, Control anchor, CauseOpenTarget openTarget = null)
    {
        System.ArgumentNullException.ThrowIfNull(report);
        System.ArgumentNullException.ThrowIfNull(anchor);
        // Only one card shows at a time, so the plain tooltip closes before this one opens.
        HidePlainTooltip?.Invoke();

        _anchor = anchor;
        _target = openTarget;
        Model = CauseTooltipContent.Build(
            report,
            Tunables,
            canOpen: openTarget != null,
            device: _services.Device,
            localizer: _services.Localizer,
            format: ActiveUiFormat.Current);
        Render(Model);
        _panel.Visible = true;
        Place();
    }

    private bool AnchorShown()
    {
        // A freed anchor can still be referenced without being null, so validity is checked before
        // asking whether it is visible.
        if (_anchor == null || !GodotObject.IsInstanceValid(_anchor))
        {
            return false;
        }
        return _anchor.IsVisibleInTree();
    }

    /// <summary>
    /// Explicit, so the interface's Hide clears the card's state while CanvasItem.Hide on the view
    /// stays untouched.
    /// </summary>
    void ICauseTooltips.Hide() => HideCause();

    public void HideCause()
    {
        _panel.Visible = false;
        _anchor = null;
        _target = null;
        Model = null;
    }

    /// <summary>Opens whichever inspector the plate was built with, then lets go of the card.</summary>
    public bool Activate()
    {
        // Taken before Open, because Open calls HideCause, which clears _target.
        var target = _target;
        if (target == null)
        {
            return false;
        }
        Open(target);
        return true;
    }

    public void Open(CauseOpenTarget target)
    {
        System.ArgumentNullException.ThrowIfNull(target);

        // Open the inspector with no PanTo fallback: the target carries its own origin.
        HideCause();
        Inspector()?.Open(target.Subject.CreateWindow(), target.Origin, null);
    }

    public override void _Ready()
    {
        // Filling the parent makes Size the area Place keeps the card inside.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        ApplyTokens();
        _panel.GuiInput += OnPlateInput;
    }

    public override void _ExitTree()
    {
        _panel.GuiInput -= OnPlateInput;
    }

    public override void _Notification(int what)
    {
        // Theme changes before entering the tree are ignored, because _Ready applies the tokens
        // anyway.
        if (what != NotificationThemeChanged || !IsInsideTree())
        {
            return;
        }
        ApplyTokens();
    }

    public override void _Process(double delta)
    {
        if (!_panel.Visible)
        {
            return;
        }
        // A freed or hidden anchor takes the card with it, so the card never points at nothing.
        if (!AnchorShown())
        {
            HideCause();
            return;
        }
        // Placing every frame keeps the card beside an anchor that moves or resizes.
        Place();
    }

    private void Build()
    {
        AddChild(_panel);
        _panel.Visible = false;

        var column = new VBoxContainer { Name = "Column", MouseFilter = MouseFilterEnum.Ignore };
        _panel.AddChild(column);

        var head = new HBoxContainer { Name = "Head", MouseFilter = MouseFilterEnum.Ignore };
        column.AddChild(head);
        head.AddChild(_value);
        _change.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _change.HorizontalAlignment = HorizontalAlignment.Right;
        _change.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(_change);

        column.AddChild(_lines);
        column.AddChild(_more);
        column.AddChild(_sentence);
        column.AddChild(_divider);
        column.AddChild(_footer);
    }

    private void Render(CauseTooltipModel model)
    {
        _value.Text = model.Value;
        _change.Text = model.Change ?? "";
        // Absent parts are hidden rather than left as empty labels that would still take room.
        _change.Visible = model.Change != null;

        RenderLines(model);

        _more.Text = model.More ?? "";
        _more.Visible = model.More != null;
        _sentence.Text = model.Sentence ?? "";
        _sentence.Visible = model.Sentence != null;
        _footer.Text = model.Footer ?? "";
        _footer.Visible = model.Footer != null;
        // The divider only separates the footer, so it shows exactly when the footer does.
        _divider.Visible = model.Footer != null;
        // Tones read theme colours through UiTokens, which needs the tree; outside it, ApplyTokens
        // applies them from the kept Model once _Ready runs.
        if (IsInsideTree())
        {
            ApplyTones(model);
        }
    }

    /// <summary>One label and one amount per line, so the two keep their own tones and alignment.</summary>
    private void RenderLines(CauseTooltipModel model)
    {
        foreach (var child in _lines.GetChildren())
        {
            // The old labels are removed before freeing because QueueFree alone leaves them in the
            // grid until the frame ends, and ApplyTones indexes the grid's children straight
            // after.
            _lines.RemoveChild(child);
            child.QueueFree();
        }
        foreach (var line in model.Lines)
        {
            _lines.AddChild(new Label { Text = line.Label, SizeFlagsHorizontal = SizeFlags.ExpandFill });
            _lines.AddChild(new Label
            {
                Text = line.Amount,
                ThemeTypeVariation = "Number",
                HorizontalAlignment = HorizontalAlignment.Right,
            });
        }
    }

    /// <summary>
    /// Colours the change and each line's amount by its tone.
    /// </summary>
    private void ApplyTones(CauseTooltipModel model)
    {
        var tokens = new UiTokens(this);
        _change.AddThemeColorOverride("font_color",
            tokens.Colour(FeedbackStyle.ToneToken(model.ChangeTone)));
        for (var i = 0; i < model.Lines.Count; i++)
        {
            // Children alternate label then amount, so line i's amount sits at index 2i+1; the
            // third line's amount is child 5. This holds only while RenderLines adds exactly two
            // labels per line, in that order.
            var amount = (Label)_lines.GetChild(2 * i + 1, includeInternal: false);
            amount.AddThemeColorOverride("font_color",
                tokens.Colour(FeedbackStyle.ToneToken(model.Lines[i].Tone)));
        }
    }

    private void ApplyTokens()
    {
        var tokens = new UiTokens(this);
        _panel.AddThemeStyleboxOverride("panel", PlateBoxes.Plate(this));

        // The card is one panel wide, shared with the toast column, so the word can fold onto lines.
        _panel.CustomMinimumSize = new Vector2(ToastCardView.ToastWidth(tokens) - tokens.Space(5), 0);
        _lines.AddThemeConstantOverride("h_separation", tokens.Space(3));

        _divider.Color = tokens.Colour("line");
        // The 2f keeps the half step fractional, so an odd step does not round down.
        _divider.CustomMinimumSize = new Vector2(0, tokens.Space(1) / 2f);
        _footer.AddThemeColorOverride("font_color", tokens.Colour("ink-muted"));

        var model = Model;
        if (model != null)
        {
            ApplyTones(model);
        }
    }

    /// <summary>
    /// Next to the readout, on whichever side has room — the rule TooltipPlacement decides, not
    /// restated here.
    /// </summary>
    private void Place()
    {
        if (_anchor == null || !IsInsideTree())
        {
            return;
        }

        // Settle the panel's own size before placing it: its combined minimum size is what the gap is left above, and
        // it grows the moment the anchor's text does.
        _panel.ResetSize();
        var size = _panel.GetCombinedMinimumSize();
        var anchorBounds = LocalRect(_anchor);
        var gap = new UiTokens(this).Space(1);
        _panel.Position = TooltipPlacement.NextTo(anchorBounds, size, gap, new Rect2(Vector2.Zero, Size));
    }

    private Rect2 LocalRect(Control anchor)
    {
        // The anchor is in canvas space, so bringing the anchor's corners back through this node's
        // inverse transform gives the rectangle Place needs, without either side knowing how the
        // view is nested.
        var corners = anchor.GetGlobalTransformWithCanvas()
            * new Rect2(Vector2.Zero, anchor.Size);
        return GetGlobalTransformWithCanvas().AffineInverse() * corners;
    }

    private void OnPlateInput(InputEvent input)
    {
        if (!IsActivation(input))
        {
            return;
        }
        if (Activate())
        {
            // The event is consumed only when something opened, so a plate that is not a link lets
            // the click through.
            _panel.AcceptEvent();
        }
    }

    private static bool IsActivation(InputEvent input)
    {
        // It acts on release, not press, and only for the left button; a touch counts on lift as
        // well.
        if (input is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left && !button.Pressed)
        {
            return true;
        }
        return input is InputEventScreenTouch touch && !touch.Pressed;
    }
}
