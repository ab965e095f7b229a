/*
 * Builds modal dialogs (a yes/no confirmation, an error with collapsible details, a rename field,
 * and confirm or message bubbles pinned to a control) and pushes each one onto the shared
 * MenuLayer. Every button, and the action handed to the layer along with the panel, goes through
 * Answer. Answer ignores a panel the layer no longer reports open, closes it, and then runs the
 * caller's action. Button labels come from MenuStrings. Only Confirm records the focused control
 * and gives focus back to it on answer.
 */
using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>
///     <see cref="IDialogs" />: the confirmations, errors, renames and bubbles,
///     on the modal layer.
///     <para>
///         Answering closes the dialog first and runs the then-action after, so an
///         action that shows another dialog is not affected by the closing one.
///     </para>
/// </summary>
public sealed class MenuDialogs : IDialogs
{
	private readonly MenuLayer _layer;
	private readonly MenuStrings _text;

	public MenuDialogs(MenuLayer layer, MenuStrings text)
	{
		_layer = layer ?? throw new ArgumentNullException(nameof(layer));
		_text = text ?? throw new ArgumentNullException(nameof(text));
	}

	public void Confirm(string title, string text, Action onYes, Action? onNo = null)
	{
		ArgumentNullException.ThrowIfNull(onYes);

		var panel = new MenuPanel("ConfirmDialog", title);
		panel.AddText("Text", text);
		// The focus owner is read before Push, because afterwards focus may already be inside the
		// dialog; GetViewport needs the layer in the tree, so outside it there is nothing to
		// restore.
		var back = _layer.IsInsideTree() ? _layer.GetViewport().GuiGetFocusOwner() : null;

		// The same No action goes to the layer with the panel, so the layer's own dismissal
		// answers exactly like the No button.
		Action no = () => Answer(panel, onNo, back);
		var noButton = panel.AddButton("No", _text.Get("No"), no);
		var yesButton = panel.AddButton("Yes", _text.Get("Yes"), () => Answer(panel, onYes, back), primary: true);
		_layer.Push(panel, no);

		// Every direction from one button leads to the other.
		var pathToYes = noButton.GetPathTo(yesButton);
		var pathToNo = yesButton.GetPathTo(noButton);
		noButton.FocusNeighborLeft = noButton.FocusNeighborTop = noButton.FocusNeighborBottom = noButton.FocusNeighborRight = pathToYes;
		yesButton.FocusNeighborLeft = yesButton.FocusNeighborTop = yesButton.FocusNeighborBottom = yesButton.FocusNeighborRight = pathToNo;
		// No takes the first focus, deferred so the grab happens after the panel has entered the
		// tree.
		noButton.CallDeferred(Control.MethodName.GrabFocus);
	}

	public void Error(string title, string text, string? details = null)
	{
		var panel = new MenuPanel("ErrorDialog", title);
		panel.AddText("Text", text);
		// A null or empty details string adds neither the toggle nor the text block.
		if (!string.IsNullOrEmpty(details))
		{
			// Hidden until asked for.
			var block = new TextEdit
			{
				Name = "DetailsText",
				Text = details,
				Editable = false,
				Visible = false,
				ScrollFitContentHeight = true
			};
			var toggle = new Button { Name = "Details", Text = _text.Get("Details"), ToggleMode = true, ThemeTypeVariation = "SecondaryButton" };
			// The toggle's pressed state drives the block's visibility, so a second press hides
			// the details again.
			toggle.Toggled += on => block.Visible = on;
			panel.Body.AddChild(toggle);
			panel.Body.AddChild(block);
		}

		Action ok = () => Answer(panel, null);
		panel.AddButton("Ok", _text.Get("OK"), ok, primary: true);
		_layer.Push(panel, ok);
	}

	public void Rename(string title, string current, int maxLength, Action<string> onRenamed)
	{
		ArgumentNullException.ThrowIfNull(onRenamed);

		var panel = new MenuPanel("RenameDialog", title);
		// A negative maxLength is clamped to 0, which Godot's LineEdit treats as no length limit.
		var field = new LineEdit
		{
			Name = "Name",
			Text = current ?? "",
			MaxLength = Math.Max(0, maxLength),
			SelectAllOnFocus = true
		};
		panel.Body.AddChild(field);

		Action cancel = () => Answer(panel, null);
		void Accept()
		{
			// An empty name keeps the panel open.
			var name = field.Text.Trim();
			if (name.Length == 0)
			{
				return;
			}

			// The trimmed text is what the callback receives, so typing "  Bob " passes "Bob".
			Answer(panel, () => onRenamed(name));
		}

		// Pressing Enter in the field takes the same path as the Rename button, including the
		// empty-name check.
		field.TextSubmitted += _ => Accept();
		panel.AddButton("Cancel", _text.Get("Cancel"), cancel);
		panel.AddButton("Rename", _text.Get("Rename"), Accept, primary: true);
		_layer.Push(panel, cancel);

		// Deferred so the field is focused once the panel is in place.
		Callable.From(() =>
		{
			// The panel may have been answered and freed before this deferred call runs.
			if (GodotObject.IsInstanceValid(field) && field.IsInsideTree())
			{
				field.GrabFocus();
			}
		}).CallDeferred();
	}

	public void ConfirmBubble(Control anchor, string text, Action onYes)
	{
		ArgumentNullException.ThrowIfNull(anchor);
		ArgumentNullException.ThrowIfNull(onYes);

		var panel = new MenuPanel("ConfirmBubble", "")
		{
			WidthSteps = 0,
			FitsText = true,
			BubbleAnchor = anchor
		};
		panel.AddText("Text", text);

		Action no = () => Answer(panel, null);
		panel.AddButton("No", _text.Get("No"), no);
		panel.AddButton("Yes", _text.Get("Yes"), () => Answer(panel, onYes), primary: true);
		_layer.PushAnchored(panel, anchor, no);
	}

	public void MessageBubble(Control anchor, string text)
	{
		ArgumentNullException.ThrowIfNull(anchor);

		var panel = new MenuPanel("MessageBubble", "")
		{
			WidthSteps = 0,
			FitsText = true,
			BubbleAnchor = anchor
		};
		panel.AddText("Text", text);

		Action ok = () => Answer(panel, null);
		panel.AddButton("Ok", _text.Get("OK"), ok, primary: true);
		_layer.PushAnchored(panel, anchor, ok);
	}

	/// <summary>
	/// Only Confirm passes back; the other dialogs leave focus where the layer puts it.
	/// </summary>
	private void Answer(Control panel, Action? then, Control? back = null)
	{
		if (!_layer.IsOpen(panel))
		{
			return;
		}

		_layer.Close(panel);

		// Hands focus back to what held it before the dialog opened, if it still can take it.
		if (back is not null && GodotObject.IsInstanceValid(back) && back.IsVisibleInTree() && back.FocusMode != Control.FocusModeEnum.None)
		{
			back.CallDeferred(Control.MethodName.GrabFocus);
		}

		then?.Invoke();
	}
}
