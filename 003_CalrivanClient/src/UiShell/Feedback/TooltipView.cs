using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Feedback.Model;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>The tooltip overlay node: the <c>hover</c> style on the shell's overlay root.</summary>
/// <remarks>The single <see cref="ITooltipController"/> hosts one of these on its overlay root; the UI asks that controller to show or
/// hide, and the controller drives the three <c>Tooltip*</c> methods named in the §3.1.2 bootstrap.
/// The node owns the latch (<see cref="TooltipState"/>), clock-ins on <c>_Process</c>, and a
/// <see cref="RecyclePool{C}"/> for rich Controls (§8.3): a factory-built Control is parked in the pool
/// when its tooltip hides and handed back to the same factory on the next show, so a recycled row is
/// never built twice. It tracks what it renders, so the owning Control is blind to these methods.
/// The bootstrap literal names the host "Tooltip", so the controller is realised by that type.</remarks>
public partial class TooltipView : Control, ITooltipController
{
	/// <summary>The default hover delay: a still cursor rests this many seconds before the tip shows.</summary>
	public const double HoverDelaySeconds = 0.5;

	/// <summary>
	/// Token colour names for the error look, resolved through UiTokens when the style is applied.
	/// </summary>
	private const string ErrorFill = "bad-soft";
	private const string ErrorInk = "bad";

	private readonly FeedbackServices _services;
	private readonly TooltipState _state;
	/// <summary>
	/// Keyed by the factory delegate, so a parked Control is only handed back for the same factory
	/// reference.
	/// </summary>
	private readonly RecyclePool<Control> _pool = new();
	private readonly PanelContainer _panel = new PanelContainer { Name = "Plate", MouseFilter = MouseFilterEnum.Ignore };
	private readonly Label _label = new Label { Name = "Text", AutowrapMode = TextServer.AutowrapMode.Off };
	/// <summary>
	/// The rich Control currently parented under the plate, and the factory that built it; both are
	/// set and cleared together.
	/// </summary>
	private Control? _rich;
	private Func<Control>? _richFactory;
	/// <summary>
	/// The style last applied to the plate; Render restyles only when the latched style differs
	/// from it.
	/// </summary>
	private TooltipStyle _renderedStyle;

	/// <param name="services">The shell's bound drivers; the hover delay chains to the test seam.</param>
	public TooltipView(FeedbackServices services)
	{
		_services = services ?? throw new ArgumentNullException(nameof(services));
		// The show clock starts at zero until _Ready reads the motion token; requests are stamped
		// with the services clock.
		_state = new TooltipState(appearDelaySeconds: HoverDelaySeconds, showSeconds: 0d);
		Name = "Tooltip";
		// Ignore keeps the full-rect overlay from swallowing pointer input meant for the screens
		// below.
		MouseFilter = MouseFilterEnum.Ignore;
		AddChild(_panel);
		_panel.AddChild(_label);
		_panel.Visible = false;
	}

	/// <summary>Whether a tooltip is currently rendered.</summary>
	bool ITooltipController.Visible => _state.Visible;

	/// <summary>The latched request: content, style, and show provenance.</summary>
	public TooltipState State => _state;

	/// <summary>The plated window the content renders into. Kept a panel for the contract's sake.</summary>
	public PanelContainer Plate => _panel;

	/// <summary>The pointer position in screen space, or null to read Godot's cursor. A test seam: the
	/// shell places the plate at the cursor's screen position, and a test names the two deliberately
	/// (the §4.2 rule again).</summary>
	public Func<Vector2>? Pointer { get; set; }

	/// <summary>Requests a BBCode text tooltip, with its token keys (§6.3) resolved through the
	/// localizer's display name.</summary>
	/// <param name="text">BBCode text; <c>{ui.slot}</c> / <c>{input.action}</c> keys are substituted.</param>
	/// <param name="style">The tooltip look; <see cref="TooltipStyle.Error"/> is the red error tip.</param>
	/// <param name="instant">True to show at once instead of waiting the hover delay.</param>
	public void ShowText(string text, TooltipStyle style = TooltipStyle.Default, bool instant = false)
	{
		// Null text is treated as empty, so the latch always receives a string.
		var resolved = Model.TooltipText.ReplaceKeys(text ?? "", _services.Localizer, _services.KeyName);
		_state.Request(new TooltipContent(resolved, null), instant, _services.Now);
		_state.ApplyStyle(style);
		Render();
	}

	/// <summary>Requests a rich tooltip built by <paramref name="factory"/>: a chart, an equipment
	/// comparison, any Control. The factory value is the pool key; a build that returns null keeps the
	/// tooltip hidden, so the request does not light without content (§8.3).</summary>
	/// <param name="factory">The build callback; its return is parented into the tooltip and recycled on hide.</param>
	/// <param name="instant">True to show at once instead of waiting the hover delay.</param>
	public void ShowRich(Func<Control> factory, bool instant = false)
	{
		ArgumentNullException.ThrowIfNull(factory);
		_state.Request(new TooltipContent(null, factory), instant, _services.Now);
		Render();
	}

	/// <summary>Hides the tooltip and recycles any built rich content.</summary>
	void ITooltipController.Hide() => HideTooltip();

	/// <summary>Hides the tooltip and recycles any built rich content.</summary>
	public void HideTooltip()
	{
		_state.Hide();
		Render();
	}

	/// <summary>Full-rect under the layer root, above the screens: overlays sit on top (§5.1.2, §8.4).</summary>
	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// UiTokens reads the theme, so the fade length is taken here, once the node is in the
		// tree.
		_state.ShowSeconds = new UiTokens(this).MotionSeconds(TokenMotion.Fast);
		ApplyStyle();
	}

	/// <summary>Re-ingrains the plate on a theme change while on screen.</summary>
	public override void _Notification(int what)
	{
		if (what == NotificationThemeChanged && IsInsideTree())
		{
			ApplyStyle();
		}
	}

	/// <summary>Clocks the latch: a pending request shows once the hover delay has run.</summary>
	public override void _Process(double delta)
	{
		// Render runs every frame, not only on change, so the fade alpha and the pointer position
		// stay current.
		_state.Advance(_services.Now);
		Render();
	}

	/// <summary>Drains the rich pool: a tooltip freed with the view takes its parked Controls with it.
	/// The built rich Control is already queue-freed by its tree parenting.</summary>
	public override void _ExitTree()
	{
		foreach (var control in _pool.Drain())
		{
			control.QueueFree();
		}
	}

	private void Render()
	{
		// Park the previous build before drawing, so hiding the rich Control and showing the next
		// one compare the same factory key: the pool hit (§8.3).
		RecycleReleased();
		_panel.Visible = _state.Visible;
		if (!_state.Visible)
		{
			return;
		}
		ShowContent(_state.Content);
		// Also catches a style latched while out of the tree, since ApplyStyle left _renderedStyle
		// unchanged then.
		if (_renderedStyle != _state.Style)
		{
			ApplyStyle();
		}
		// Alpha and placement need the tree for tokens and the mouse position; outside it the
		// content is set but not placed.
		if (!IsInsideTree())
		{
			return;
		}
		var color = _panel.Modulate;
		color.A = (float)_state.ShowProgress(_services.Now);
		_panel.Modulate = color;
		// Shrinks the plate to its current content, so a larger previous tip does not leave the
		// plate oversized.
		_panel.ResetSize();
		_panel.Position = PlaceAtPointer(_panel.GetCombinedMinimumSize());
	}

	/// <summary>Plates clamp to the overlay root' known size (no tooltip tweening here): centred on the
	/// cursor, clamped to the board, the §5.1.2/§8.4 overlay rule.</summary>
	private Vector2 PlaceAtPointer(Vector2 size)
	{
		var tokens = new UiTokens(this);
		var offset = new Vector2(tokens.Space(4), tokens.Space(4));
		var cursor = Pointer is not null ? Pointer() : GetLocalMousePosition();
		var factor = TooltipPlacement.DpiFactor(DisplayServer.ScreenGetDpi());
		// The clamp bounds are the overlay's own rect from its origin, in the same local space as
		// the cursor.
		return TooltipPlacement.AtCursor(cursor, offset, factor, size, new Rect2(Vector2.Zero, Size));
	}

	private void ShowContent(TooltipContent content)
	{
		// A rich factory wins over text whenever both are set.
		if (content.RichFactory is Func<Control> factory)
		{
			ShowRichContent(factory);
		}
		else
		{
			ShowTextContent(content.Text ?? "");
		}
	}

	private void ShowTextContent(string text)
	{
		_label.Text = text;
		_label.Visible = true;
	}

	private void ShowRichContent(Func<Control> factory)
	{
		_label.Visible = false;
		// The same factory is already parented; without this check every frame would take and add
		// another Control.
		if (ReferenceEquals(factory, _richFactory))
		{
			return;
		}
		_rich = _pool.Take(factory);
		_richFactory = factory;
		_panel.AddChild(_rich);
	}

	private void RecycleReleased()
	{
		if (_state.TakeReleased() is not Func<Control> factory)
		{
			return;
		}
		// A released factory that is not the one currently built has nothing parented to park.
		if (_rich is null || !ReferenceEquals(factory, _richFactory))
		{
			return;
		}
		// Unparented before parking, since Godot's AddChild rejects a node that still has a
		// parent.
		_panel.RemoveChild(_rich);
		_pool.Return(factory, _rich);
		_rich = null;
		_richFactory = null;
	}

	/// <summary>Plate style (<c>hover</c> over <c>panel</c>, §8.2) plus the error tip's danger recolour.</summary>
	private void ApplyStyle()
	{
		// Out of the tree nothing is recorded, so the next Render still sees a style mismatch and
		// retries.
		if (!IsInsideTree())
		{
			return;
		}
		_renderedStyle = _state.Style;
		var tokens = new UiTokens(this);
		var plate = PlateBoxes.Plate(this);
		if (_renderedStyle == TooltipStyle.Error)
		{
			// Only the error style recolours the fill; every other style keeps the plate's own
			// background.
			plate.BgColor = tokens.Colour(ErrorFill);
		}
		_panel.AddThemeStyleboxOverride("panel", plate);
		_label.AddThemeColorOverride("font_color", tokens.Colour(InkFor(_renderedStyle)));
	}

	private static string InkFor(TooltipStyle style) =>
		style == TooltipStyle.Error ? ErrorInk : "ink";
}
