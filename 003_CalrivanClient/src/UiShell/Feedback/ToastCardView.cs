using System;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Feedback.Model;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// One toast card: a tier-coloured stripe and icon, a header button, count, detail and cause lines, an optional progress bar, and Why?/Show/Dismiss
/// actions. Presses and hover are raised as intents keyed by the card's item id; metrics and colours are resolved from theme tokens.
/// </summary>
public partial class ToastCardView : PanelContainer
{
    private static readonly StringName GhostButton = "GhostButton";
    private static readonly StringName Caption = "Caption";
    private static readonly StringName ProgressTrack = "background";
    private static readonly StringName ProgressFill = "fill";
    private static readonly StringName Separation = "separation";
    private static readonly StringName Heading = "Heading";
    private static readonly StringName FontItem = "font";
    private static readonly StringName FontSizeItem = "font_size";
    private static readonly StringName FontColour = "font_color";

    private const int ParagraphGap = 0;
    private readonly ILocalizer _localizer;
    private readonly ColorRect _stripe;
    private readonly TierIcon _icon;
    private readonly Button _header;
    private readonly Label _count;
    private readonly Label _detail;
    private readonly Label _cause;
    private readonly ProgressBar _progress;
    private readonly Button _why;
    private readonly Button _show;
    private readonly Button _dismiss;
    private ToastCard? _card;
    private bool _applying;

    /// <summary>The tier-coloured stripe at the card's left edge.</summary>
    public ColorRect? Stripe => _stripe;
    /// <summary>The tier icon, fed the card's icon, stripe colour, ink and badge on each render.</summary>
    public TierIcon Icon => _icon;
    /// <summary>Raised with the card's item id when the header is pressed.</summary>
    public event Action<long>? Opened;
    /// <summary>Raised with the card's item id when Show is pressed.</summary>
    public event Action<long>? ShowRequested;
    /// <summary>Raised with the card's item id when Why? is pressed.</summary>
    public event Action<long>? WhyRequested;
    /// <summary>Raised with the card's item id when the dismiss control is pressed.</summary>
    public event Action<long>? Dismissed;
    /// <summary>Raised with the card's item id and whether the pointer is over the card.</summary>
    public event Action<long, bool>? HoverChanged;

    /// <summary>
    /// The held card, null until the first Render.
    /// </summary>
    public ToastCard? Card => _card;
    /// <summary>The Why? control, shown when the card can explain itself.</summary>
    public Button? WhyButton => _why;
    /// <summary>The Show control, shown when the card can show its object.</summary>
    public Button? ShowButton => _show;
    /// <summary>The cause line, shown when the card has one.</summary>
    public Label? CauseLineLabel => _cause;
    /// <summary>The dismiss control.</summary>
    public Button? DismissButton => _dismiss;

    public ToastCardView(ILocalizer localizer)
    {
        _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
        Name = "Toast";
        // The panel takes the pointer for hover. The containers below are set to Ignore so they
        // neither take nor block it.
        MouseFilter = MouseFilterEnum.Stop;
        _stripe = new ColorRect { Name = "Stripe", MouseFilter = MouseFilterEnum.Ignore };
        _icon = new TierIcon();
        _header = new Button { Name = "Header", Alignment = HorizontalAlignment.Left };
        _count = new Label { Name = "Count" };
        _detail = new Label { Name = "Detail" };
        _cause = new Label { Name = "CauseLine" };
        _progress = new ProgressBar { Name = "Progress", ShowPercentage = false, MaxValue = 1 };
        _why = new Button { Name = "Why" };
        _show = new Button { Name = "Show" };
        _dismiss = new Button { Name = "Dismiss" };
        Build();
    }

    public override void _Ready()
    {
        ApplyTokens();
        _header.Pressed += OnHeaderPressed;
        _why.Pressed += OnWhyPressed;
        _show.Pressed += OnShowPressed;
        _dismiss.Pressed += OnDismissPressed;
        MouseEntered += OnMouseEntered;
        MouseExited += OnMouseExited;
    }

    public override void _ExitTree()
    {
        _header.Pressed -= OnHeaderPressed;
        _why.Pressed -= OnWhyPressed;
        _show.Pressed -= OnShowPressed;
        _dismiss.Pressed -= OnDismissPressed;
        MouseEntered -= OnMouseEntered;
        MouseExited -= OnMouseExited;
        // Godot runs _Ready only once per node. Because the handlers are unhooked here, this makes
        // _Ready run again on re-entry, so the tokens are reapplied and a card that is removed and
        // re-added still raises its intents.
        RequestReady();
    }

    public override void _Notification(int what)
    {
        // Theme lookups need the tree, so a notification that arrives while detached is skipped.
        // _Ready applies the tokens on entry.
        if (what == NotificationThemeChanged && IsInsideTree()) ApplyTokens();
    }

    /// <summary>
    /// Fills the card from a model card; each optional field also sets its control's visibility, so an absent count, detail, cause or progress
    /// leaves no empty control behind. Rendering the card already held is a no-op.
    /// </summary>
    public void Render(ToastCard card)
    {
        // A card equal to the held one returns before anything is reassigned. Progress on a held
        // card is therefore refreshed through UpdateProgress, not Render.
        if (card == _card) return;
        _card = card;
        _header.Text = card.Header;
        _count.Text = card.CountText ?? "";
        // Only null hides the count, so an empty count string still shows its label.
        _count.Visible = card.CountText != null;
        _detail.Text = card.Detail ?? "";
        // Unlike count and cause, detail is hidden for both null and empty text.
        _detail.Visible = !string.IsNullOrEmpty(card.Detail);
        _cause.Text = card.CauseLine ?? "";
        _cause.Visible = card.CauseLine != null;
        _why.Visible = card.CanExplain;
        _progress.Visible = card.Completion != null;
        _show.Visible = card.CanShow;
        _icon.Render(card.IconPath, card.StripeToken, card.Tier.TierIconInk(), card.Tier.Badge());
        // When detached, the stripe is sized and coloured later, when _Ready runs ApplyPlate.
        if (IsInsideTree()) ApplyStripe(new UiTokens(this));
        UpdateProgress();
    }

    /// <summary>Refills the progress bar from the card's completion, clamped to 0..1 — no-op without one.</summary>
    public void UpdateProgress()
    {
        // Completion is called on every refresh and clamped to 0..1, so 1.4 shows full and -0.2
        // shows empty.
        if (_card?.Completion is { } fill) _progress.Value = Math.Clamp(fill(), 0f, 1f);
    }

    /// <summary>Raises an intent with the held card's item id — no-op without a card or a handler.</summary>
    private void Raise(Action<long>? intent)
    {
        // Presses before the first Render, or with no subscriber, raise nothing.
        if (_card is { } held && intent != null) intent(held.ItemId);
    }

    private void RaiseHover(bool hovered)
    {
        if (_card is { } held) HoverChanged?.Invoke(held.ItemId, hovered);
    }

    /// <summary>
    /// Builds the tree once: a row holding the stripe, the icon, a body (header row with count, detail, cause line, progress bar) and an action
    /// column with Why?, Show and Dismiss.
    /// </summary>
    private void Build()
    {
        var row = new HBoxContainer { Name = "Row", MouseFilter = MouseFilterEnum.Ignore };
        AddChild(row);
        row.AddChild(_stripe);
        row.AddChild(_icon);
        var body = new VBoxContainer { Name = "Body", SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        row.AddChild(body);
        var text = new VBoxContainer { Name = "Text", MouseFilter = MouseFilterEnum.Ignore };
        // ParagraphGap of 0 stacks the header row, detail and cause line with no separation.
        text.AddThemeConstantOverride(Separation, ParagraphGap);
        body.AddChild(text);
        var headerRow = new HBoxContainer { Name = "HeaderRow", MouseFilter = MouseFilterEnum.Ignore };
        text.AddChild(headerRow);
        _header.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _header.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _header.ThemeTypeVariation = GhostButton;
        headerRow.AddChild(_header);
        _count.ThemeTypeVariation = Caption;
        headerRow.AddChild(_count);
        _detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.AddChild(_detail);
        _cause.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _cause.ThemeTypeVariation = Caption;
        text.AddChild(_cause);
        body.AddChild(_progress);
        var actions = new HBoxContainer { Name = "Actions", MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkBegin };
        row.AddChild(actions);
        _why.Text = _localizer.Get("Why?");
        _why.AccessibilityName = _localizer.Get("Why? Show the causes");
        actions.AddChild(_why);
        _show.Text = _localizer.Get("Show");
        _show.ThemeTypeVariation = GhostButton;
        actions.AddChild(_show);
        _dismiss.Text = _localizer.Get("✕");
        _dismiss.AccessibilityName = _localizer.Get("Dismiss");
        _dismiss.ThemeTypeVariation = GhostButton;
        actions.AddChild(_dismiss);
    }

    private void ApplyTokens()
    {
        // Setting theme overrides on this control can raise a theme-changed notification, which
        // calls back into ApplyTokens. The flag stops that re-entry.
        if (_applying) return;
        _applying = true;
        ApplyPlate();
        _applying = false;
    }

    /// <summary>
    /// Applies the plate and every metric and colour from theme tokens: the panel stylebox, the card width, the stripe, the header's font and font
    /// size from the "Heading" type, the "ink-muted" colour of the detail and cause lines, and the progress bar's track and fill styleboxes and height.
    /// </summary>
    private void ApplyPlate()
    {
        var tokens = new UiTokens(this);
        AddThemeStyleboxOverride("panel", PlateBoxes.Toast(this));
        // Width comes from tokens and height is left at 0 for the content. For example, with an
        // inspector width of 360 and Space(5) of 40, the card is 320 wide.
        CustomMinimumSize = new Vector2(ToastWidth(tokens), 0);
        ApplyStripe(tokens);
        // The header is a GhostButton variation, so its font and size are taken from the "Heading"
        // type on this control's theme and set as overrides.
        _header.AddThemeFontOverride(FontItem, GetThemeFont(FontItem, Heading));
        _header.AddThemeFontSizeOverride(FontSizeItem, GetThemeFontSize(FontSizeItem, Heading));
        _detail.AddThemeColorOverride(FontColour, tokens.Colour("ink-muted"));
        _cause.AddThemeColorOverride(FontColour, tokens.Colour("ink-muted"));
        var (track, fill) = PlateBoxes.Progress(this);
        _progress.AddThemeStyleboxOverride(ProgressTrack, track);
        _progress.AddThemeStyleboxOverride(ProgressFill, fill);
        // The height is two spacing steps. A width of 0 lets the bar fill the body.
        _progress.CustomMinimumSize = new Vector2(0, tokens.Space(2));
    }

    /// <summary>Sizes the stripe for the card's tier (Info without a card) and colours it from the card's stripe token.</summary>
    private void ApplyStripe(UiTokens tokens)
    {
        // Without a card, the stripe gets the Info width and keeps its current colour until a card
        // supplies a stripe token.
        var tier = _card?.Tier ?? Contracts.NotificationTier.Info;
        _stripe.CustomMinimumSize = new Vector2(PlateBoxes.StripeWidth(this, tier), 0);
        if (_card != null) _stripe.Color = tokens.Colour(_card.StripeToken);
    }

    /// <summary>The card width — the inspector's width less five spacing steps.</summary>
    public static float ToastWidth(UiTokens tokens) => tokens.InspectorWidth - tokens.Space(5);

    /// <summary>Header press — intent out.</summary>
    private void OnHeaderPressed() => Raise(Opened);
    /// <summary>Show press — intent out.</summary>
    private void OnShowPressed() => Raise(ShowRequested);
    /// <summary>Why? press — intent out.</summary>
    private void OnWhyPressed() => Raise(WhyRequested);
    /// <summary>Dismiss press — intent out.</summary>
    private void OnDismissPressed() => Raise(Dismissed);
    /// <summary>Pointer entered the card — hover intent out.</summary>
    private void OnMouseEntered() => RaiseHover(true);
    /// <summary>Pointer left the card — hover-ended intent out.</summary>
    private void OnMouseExited() => RaiseHover(false);
}
