using System;
using System.Collections.Generic;
using Godot;

using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Settings.Store;

namespace Calrivan.Client.Settings.KeyInput;

/// <summary>
/// The input layer, as Godot ties it together.
///
/// <para>The router's _Input updates a held state and gates typing at the event
/// boundary; once per frame it reconciles that state and ticks the dispatcher,
/// which reads state rather than events.</para>
/// </summary>
public partial class InputRouter : Node
{
	/// <summary>Mouse buttons whose press counts as a click.</summary>
	private static readonly MouseButton[] ClickButtons =
	[
		MouseButton.Left, MouseButton.Right, MouseButton.Middle,
		MouseButton.WheelUp, MouseButton.WheelDown,
	];

	/// <summary>The dispatcher this router feeds every frame.</summary>
	public HotkeyDispatcher? Dispatcher { get; private set; }

	/// <summary>
	/// Bindings whose release had to be recovered from engine state during the
	/// most recent frame.
	/// </summary>
	public int ReconciledLastFrame { get; private set; }

	/// <summary>
	/// The accumulated held snapshot.
	/// </summary>
	public InputState State { get; } = new(null);


	/// <summary>Reports whether the shell UI owns the pointer.</summary>
	/// <remarks>
	/// Returning true means the pointer is already over, or being dragged on, a
	/// shell window, even when no control is hovered.
	/// </remarks>
	public Func<bool>? UiOwnsPointer { get; set; }

	public InputRouter()
	{
		// Processed ahead of other nodes, so the snapshot is reconciled and the
		// dispatcher ticked before anything else reads input this frame.
		ProcessPriority = -100;
	}

	/// <summary>Attaches the dispatcher that receives reconciled input each frame.</summary>
	public void Attach(HotkeyDispatcher dispatcher)
	{
		Dispatcher = dispatcher;
	}

	/// <inheritdoc/>
	public override void _Input(InputEvent @event)
	{
		// Refreshed before Feed so the typing gate applied to this event reflects the current
		// focus owner.
		GuardTyping();

		// Sampled BEFORE the state consumes the event: the hovered control
		// still names whatever lies under the pointer at this instant.
		if (@event is InputEventMouseButton)
		{
			State.PointerOverUi = PointerOwnedByUi();
		}

		State.Feed(@event);

		// A click into the world while typing releases the field's focus, so the
		// next press is the world action rather than a second go at the field.
		// Click only, never a key.
		if (State.TextFieldFocused && IsWorldClick(@event))
		{
			GetViewport().GuiReleaseFocus();
		}
	}

	/// <inheritdoc/>
	public override void _Process(double delta)
	{
		// Refreshed again each frame because focus can change without any input event arriving.
		GuardTyping();

		// Recovers releases the event stream missed by asking the engine what is still down. It
		// runs before Tick so the dispatcher sees the corrected state.
		ReconciledLastFrame = State.Reconcile(InputState.EngineStillPressed);

		Dispatcher?.Tick();
	}

	/// <summary>True for a click that lands on the world rather than on a control.</summary>
	private bool IsWorldClick(InputEvent @event)
	{
		if (@event is not InputEventMouseButton mouse || !mouse.Pressed)
		{
			return false;
		}

		// Wheel steps count as clicks too, so scrolling over the world while typing also releases
		// focus.
		if (Array.IndexOf(ClickButtons, mouse.ButtonIndex) < 0)
		{
			return false;
		}

		return GetViewport().GuiGetHoveredControl() == null;
	}

	/// <summary>
	/// True when a control is hovered, or the shell reports owning the pointer.
	/// </summary>
	private bool PointerOwnedByUi()
	{
		return GetViewport().GuiGetHoveredControl() != null || (UiOwnsPointer?.Invoke() ?? false);
	}

	/// <summary>
	/// Records whether an editable text field currently holds keyboard focus, so
	/// typed letters do not fire world hotkeys.
	/// </summary>
	private void GuardTyping()
	{
		State.TextFieldFocused = InputContext.IsTextField(GetViewport().GuiGetFocusOwner());
	}

	/// <summary>
	/// Losing application focus drops the accumulation: the OS delivers no
	/// releases for keys still held at that moment, and an accumulator that still
	/// believed they were down would keep acting on them when focus returned.
	/// </summary>
	public override void _Notification(int what)
	{
		if (what == NotificationApplicationFocusOut)
		{
			State.ReleaseAll();
		}
	}
}

/// <summary>
/// Turns the reconciled input state into cancel handling, the debug console
/// toggle, the cheats panel and registered hotkey callbacks, once per frame.
/// </summary>
public sealed class HotkeyDispatcher : IHotkeyDispatcher
{
	/// <summary>
	/// Left-hand modifiers only: right Ctrl or right Alt does not open the console.
	/// </summary>
	private static readonly InputBinding DebugCtrl = InputBinding.Of(Key.Ctrl, KeyLocation.Left);
	private static readonly InputBinding DebugAlt = InputBinding.Of(Key.Alt, KeyLocation.Left);
	private static readonly InputBinding DebugKey = InputBinding.Of(Key.D, KeyLocation.Unspecified);

	private readonly IInputState _input;
	private readonly List<Hotkey> _hotkeys = [];

	public HotkeyDispatcher(IKeyMappingRegistry registry, IInputState input, IInputContext context)
	{
		Registry = registry;
		_input = input;
		Context = context;
		Escape = new EscapeHierarchy(() => Context.CloseForemostWindow());
	}

	/// <summary>The action that opens the cheats panel.</summary>
	public string CheatsActionId { get; set; } = "interfaceDebug";

	/// <summary>The key mappings actions are looked up in.</summary>
	public IKeyMappingRegistry Registry { get; }

	/// <summary>The gates consulted before anything is dispatched.</summary>
	public IInputContext Context { get; set; }

	/// <summary>The stack of Escape handlers.</summary>
	public EscapeHierarchy Escape { get; }

	/// <summary>Invoked on Left Ctrl + Left Alt + D.</summary>
	public Action? ToggleDebugConsole { get; set; }

	/// <summary>Invoked when the cheats action is pressed and cheats are allowed.</summary>
	public Action? OpenCheats { get; set; }

	/// <summary>Position of this exact hotkey instance, or -1.</summary>
	private int IndexOf(Hotkey hotkey)
	{
		for (int i = 0; i < _hotkeys.Count; i++)
		{
			// Matched by reference, so two value-equal hotkeys are separate registrations.
			if (ReferenceEquals(_hotkeys[i], hotkey))
			{
				return i;
			}
		}

		return -1;
	}

	/// <summary>Registers a hotkey once; registering the same instance again does nothing.</summary>
	public void Register(Hotkey hotkey)
	{
		if (IndexOf(hotkey) < 0)
		{
			_hotkeys.Add(hotkey);
		}
	}

	/// <summary>Removes a registered hotkey.</summary>
	public void Unregister(Hotkey hotkey)
	{
		int index = IndexOf(hotkey);
		if (index >= 0)
		{
			_hotkeys.RemoveAt(index);
		}
	}

	/// <summary>Dispatches this frame's input.</summary>
	public void Tick()
	{
		// The modifiers must be held and D newly pressed, so holding the combination toggles once.
		// This is checked ahead of the lock and typing gates.
		if (_input.Held(DebugCtrl) && _input.Held(DebugAlt) && _input.Down(DebugKey))
		{
			ToggleDebugConsole?.Invoke();
		}

		bool typing = Context.TextFieldFocused;
		// While typing, cancel only ends text editing. The escape stack and window closing wait
		// for a later press.
		if (CancelDown(typing))
		{
			if (typing)
			{
				Context.EndTextEditing();
			}
			else
			{
				Escape.HandleCancel();
			}
		}

		// Typing or a game lock stops the cheats panel and every registered hotkey, but not the
		// debug toggle or cancel above.
		if (Context.GameInputLocked || typing)
		{
			return;
		}

		if (Registry.IsDown(CheatsActionId) && Context.CheatsAllowed)
		{
			OpenCheats?.Invoke();
		}

		// Newest first, over a snapshot, so a callback may register or unregister.
		Hotkey[] snapshot = _hotkeys.ToArray();
		for (int i = snapshot.Length - 1; i >= 0; i--)
		{
			Hotkey hotkey = snapshot[i];
			// Skips a hotkey unregistered by a callback earlier in this frame. One registered
			// during the frame first runs on the next tick.
			if (IndexOf(hotkey) < 0)
			{
				continue;
			}

			if (hotkey.Callback == null)
			{
				// A hotkey with a null callback is unregistered here instead of invoked.
				Unregister(hotkey);
			}
			else if (Registry.IsDown(hotkey.ActionId))
			{
				hotkey.Callback();
			}
		}
	}

	/// <summary>True when cancel was pressed this frame; while typing, the typing guard is bypassed.</summary>
	private bool CancelDown(bool typing)
	{
		if (!typing)
		{
			// The UI back action cancels only while the UI reports focus.
			return Registry.IsDown("generalCancel") || (Context.UiFocused && Registry.IsDown("interfaceUiBack"));
		}

		// Reads past the typing guard so cancel still registers inside a text field. The fixed
		// binding is checked too, so a rebound cancel key still leaves the field.
		IInputState raw = InputState.WithoutTypingGuard(_input);
		if (raw.Down(Registry.Binding("generalCancel")))
		{
			return true;
		}

		return raw.Down(Registry.FixedBinding("generalCancel"));
	}
}
