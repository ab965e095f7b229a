using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Feedback.Model;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>The tag-highlight registry's overlay node: a full-rect tag map plus the focus-ring
/// outline pass (spec section 5.1.4).</summary>
/// <remarks>A child of the canvas-local patch layer: widgets carry the <c>highlight-ui-&lt;tag&gt;</c>
/// members, the debug overlay registers each one it can resolve by name, and while a tag is
/// <c>_on</c> the node draws the §5.1.4 <c>focus-ring</c> (an outline half a <c>space.1</c> wide with a
/// <c>space.1</c> grow) around the registered widget, so one node serves every game. The node
/// tracks what it highlights, the same way the owned-panel registry tracks its set (§4.2): a tag
/// whose widget freed is pruned in <c>_Process</c>, and a <c>Highlight</c> on an unknown tag warns
/// (§0.9) rather than silently drawing nothing.</remarks>
public partial class UiTagsView : Control, IUiTags
{
	private readonly UiTagBook<Control> _book = new();

	/// <summary>The shell's instance-id book behind this overlay, exposed for tests and the debug swatch.</summary>
	public UiTagBook<Control> Book => _book;

	/// <summary>Names the node and lets the pointer through; the full-rect layout is set in
	/// <c>_Ready</c>. The api/ layer adds this node under the patch layer at bootstrap.</summary>
	public UiTagsView()
	{
		Name = "UiTags";
		MouseFilter = MouseFilterEnum.Ignore;
	}

	/// <summary>Registers (or re-registers) <paramref name="widget"/> under <paramref name="tag"/>,
	/// keyed by instance id so a same-name widget twin cannot nudge the entry (§0.8 catch 2). Queues
	/// a redraw so a held highlight lands on a widget registered after <c>Highlight(on)</c>.</summary>
	/// <param name="tag">The instrumentation member name: the node's unique name, lower-kebab.</param>
	/// <param name="widget">The widget to outline when the tag is on.</param>
	public void Register(string tag, Control widget)
	{
		_book.Register(tag, widget);
		QueueRedraw();
	}

	/// <summary>Forgets <paramref name="tag"/>; its outline, if lit, goes with it.</summary>
	/// <param name="tag">The instrumentation member name.</param>
	public void Unregister(string tag)
	{
		_book.Unregister(tag);
		QueueRedraw();
	}

	/// <summary>Lights or clears one tag's outline. A tag that was never registered still latches
	/// (so a later registration picks it up) but draws nothing and warns: an unknown tag should be
	/// visible, not invisible.</summary>
	/// <param name="tag">The instrumentation member name.</param>
	/// <param name="on">True to draw the tag's focus-ring each frame.</param>
	public void Highlight(string tag, bool on)
	{
		// A false return from the book means the tag is not registered, which is reported as a
		// warning.
		if (!_book.Highlight(tag, on))
		{
			GD.PushWarning($"ui tag '{tag}' is not registered; nothing to highlight");
		}
		// Redraw even on an unknown tag, so a cleared highlight disappears at once.
		QueueRedraw();
	}

	/// <summary>Full-rect under the overlay layer root: the outlines land at the widgets' canvas
	/// positions (§5.1.4, §8.1).</summary>
	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
	}

	/// <summary>Drops every entry whose widget freed, and keeps redrawing while anything is lit so a
	/// widget whose rect moves between frames follows its outline.</summary>
	public override void _Process(double delta)
	{
		// IsLive checks instance validity before IsInsideTree, so a freed widget is never queried.
		_book.Prune(IsLive);
		// Redraws every frame only while something is lit; with nothing lit the overlay stays
		// idle.
		if (_book.Highlighted().Count > 0)
		{
			QueueRedraw();
		}
	}

	/// <summary>Draws the §5.1.4 focus-ring over each lit, on-screen widget: an outline half a
	/// <c>space.1</c> wide with a <c>space.1</c> grow, <c>focus-ring</c>. Outlines (not fills) keep the
	/// widget's own surface readable under it; the local-transform mapping keeps the ring framing the
	/// widget even when an ancestor in the overlay layer is scaled.</summary>
	public override void _Draw()
	{
		var tokens = new UiTokens(this);
		// Outline width is half of space 1; with space 1 at 4 the line is 2 wide.
		var width = tokens.Space(1) / 2f;
		// Maps canvas-space rects back into this node's draw space, so a scaled ancestor does not
		// shift the ring.
		var toLocal = GetGlobalTransformWithCanvas().AffineInverse();
		foreach (var tag in _book.Highlighted())
		{
			var widget = _book.Find(tag);
			// Unregistered and hidden widgets are skipped; the tag stays lit and draws once the
			// widget appears.
			if (widget is null || !widget.IsVisibleInTree())
			{
				continue;
			}
			// The widget's local rect taken through its canvas transform, giving its on-canvas
			// rect.
			var globalRect = widget.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, widget.Size);
			// Grow pads each side by space 1: a 100x40 widget with space 1 at 4 gets a 108x48
			// ring; false draws an outline only.
			DrawRect((toLocal * globalRect).Grow(tokens.Space(1)), tokens.Colour("focus-ring"), false, width);
		}
	}

	private static bool IsLive(Control widget) => GodotObject.IsInstanceValid(widget) && widget.IsInsideTree();
}
