using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.KeyInput;

/// <summary>
/// The escape hierarchy: a confirm prompt must not close the settings window
/// underneath it.
///
/// <para>Handlers form a stack: <see cref="HandleCancel"/> runs only the topmost,
/// and a handler stays on the stack until its owner removes it.</para>
/// </summary>
public sealed class EscapeHierarchy(Func<bool> closeForemostWindow) : IEscapeHierarchy
{
	private readonly List<Action> _stack = [];

	/// <summary>The stack, exposed only as a count.</summary>
	public int Count => _stack.Count;

	/// <summary>What pressing Escape falls back to when the stack is empty and no window closed.</summary>
	public Action? Fallback { get; set; }

	/// <summary>Registers a handler that the escape key invokes while it is on the stack.</summary>
	/// <remarks>
	/// Pushing the same instance again moves it to the top rather than stacking a
	/// duplicate, and the holder must remove it again when it goes away.
	/// </remarks>
	public void Push(Action handler)
	{
		// Remove then Add moves an existing handler to the top. Delegate equality compares target
		// and method, so a new delegate for the same method on the same object also counts as
		// already present.
		_stack.Remove(handler);
		_stack.Add(handler);
	}

	/// <inheritdoc/>
	public void Remove(Action handler)
	{
		_stack.Remove(handler);
	}

	/// <summary>Runs the topmost handler; with none, closes the foremost window, else runs the fallback.</summary>
	public void HandleCancel()
	{
		if (_stack.Count > 0)
		{
			// The handler is not popped: it stays topmost and runs on every press until its owner
			// removes it.
			_stack[^1]();
			return;
		}

		// The fallback runs only when the stack is empty and no window was closed.
		if (!closeForemostWindow())
		{
			Fallback?.Invoke();
		}
	}
}

/// <summary>
/// The gates input dispatch consults: whether game input is locked, whether a
/// text field or the UI holds focus, whether cheats are allowed, and how to close
/// the foremost window or end text editing.
/// </summary>
public sealed class InputContext : IInputContext
{
	private readonly Func<bool> _locked;
	private readonly Func<bool> _textFocused;
	private readonly Func<bool> _cheatsAllowed;
	private readonly Func<bool> _closeForemostWindow;
	private readonly Action _endTextEditing;
	private readonly Func<bool> _uiFocused;

	public InputContext(
		Func<bool> locked,
		Func<bool> textFocused,
		Func<bool> cheatsAllowed,
		Func<bool> closeForemostWindow,
		Action? endTextEditing = null,
		Func<bool>? uiFocused = null)
	{
		_locked = locked;
		_textFocused = textFocused;
		_cheatsAllowed = cheatsAllowed;
		_closeForemostWindow = closeForemostWindow;
		// Missing callbacks become no-ops, so EndTextEditing and UiFocused can always be called.
		_endTextEditing = endTextEditing ?? (static () => { });
		_uiFocused = uiFocused ?? (static () => false);
	}

	/// <summary>
	/// The real wiring, against the shell's game-lock owner and the viewport's
	/// focus owner.
	/// </summary>
	public static InputContext For(
		IGameLocks locks,
		Viewport viewport,
		Func<bool> cheatsAllowed,
		Func<bool> closeForemostWindow)
	{
		// No uiFocused is passed, so UiFocused always reads false in this wiring. Each lambda
		// queries live state on every read.
		return new InputContext(
			locked: () => locks.GameInput.IsLocked,
			textFocused: () => IsTextField(viewport.GuiGetFocusOwner()),
			cheatsAllowed: cheatsAllowed,
			closeForemostWindow: closeForemostWindow,
			endTextEditing: viewport.GuiReleaseFocus);
	}

	/// <summary>
	/// True when the focused control is an editable <see cref="LineEdit"/> or
	/// <see cref="TextEdit"/>.
	/// </summary>
	public static bool IsTextField(Control? focused)
	{
		// A read-only field, or no focus owner at all, does not count as typing.
		return (focused is LineEdit { Editable: true })
			 || (focused is TextEdit { Editable: true });
	}

	/// <inheritdoc/>
	public bool GameInputLocked => _locked();

	/// <inheritdoc/>
	public bool TextFieldFocused => _textFocused();

	/// <inheritdoc/>
	public bool UiFocused => _uiFocused();

	/// <inheritdoc/>
	public bool CheatsAllowed => _cheatsAllowed();

	/// <inheritdoc/>
	public bool CloseForemostWindow()
	{
		return _closeForemostWindow();
	}

	/// <inheritdoc/>
	public void EndTextEditing()
	{
		_endTextEditing();
	}
}
