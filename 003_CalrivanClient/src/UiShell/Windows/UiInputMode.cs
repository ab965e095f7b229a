using System;
using System.Linq;
using Godot;
using Calrivan.Client.Settings.Contracts;
namespace Calrivan.Client.UiShell.Windows;
/// <summary>
/// The <c>ui_accept</c> action's gamepad button — bound by <see cref="UiPadActions"/>,
/// not out of the box.
/// </summary>
public static class UiPadActions
{
    public const string Accept = "ui_accept";
    /// <summary>
    /// Idempotent. Adds the pad's A button, for every device, to
    /// <c>ui_accept</c> only when the action exists and has no A-button
    /// event yet.
    /// </summary>
    public static void Ensure()
    {
        if (!InputMap.HasAction(Accept))
            return; // shells without ui_accept gain nothing out of this
        // Only joypad button events are checked; other event types bound to the action are
        // ignored.
        var bound = InputMap.ActionGetEvents(Accept).OfType<InputEventJoypadButton>();
        if (bound.Any(e => e.ButtonIndex == JoyButton.A))
            return;
        InputMap.ActionAddEvent(Accept, new InputEventJoypadButton
        {
            ButtonIndex = JoyButton.A,
            Device = -1,
        });
    }
}
/// <summary>
/// One read, for the whole shell, of whether the pad drives the UI: while a
/// focused UI is driven by the pad, or the pad radial is open, game buttons
/// are off, and the <b>latch</b> keeps them off until no game button is held
/// any more.
/// </summary>
public sealed class UiInputMode
{
    /// What currently owns keyboard/pad focus, if anything — the host's
    /// single accessor.
    readonly Func<Control?> _focusOwner;
    /// The last-used input family.
    readonly Func<InputDevice> _device;
    /// <summary>
    /// Reports whether any game button is physically held right now.
    /// </summary>
    readonly Func<bool> _gameButtonHeld;
    bool _latched;
    /// Whether the pad radial is open; while it is, the pad drives the UI
    /// whatever holds focus and whichever device was used last.
    public bool RadialOpen { get; set; }
    /// Whether a valid, visible control holds focus right now.
    public bool UiHasFocus
    {
        get
        {
            var focus = _focusOwner();
            // A freed control or a hidden control does not count as focus.
            return focus != null && GodotObject.IsInstanceValid(focus) && focus.IsVisibleInTree();
        }
    }
    /// The claim itself: the pad drives the UI while the radial is open, or
    /// while UI holds focus and the last input was the pad.
    public bool PadDrivesUi => RadialOpen || UiHasFocus && _device() == InputDevice.Gamepad;
    /// <summary>
    /// True while a game button the UI claims must not fire: raised here on the
    /// frame the claim first holds (so a nav press that OPENED a window can't
    /// leak into that same frame's loop step), lowered only once the claim
    /// lifts AND no game button is physically held.
    /// </summary>
    public bool GameButtonsOff
    {
        // Reading this property updates the latch, so its result depends on the previous read.
        get
        {
            if (PadDrivesUi)
            {
                _latched = true;
                return true;
            }
            // The latch only holds while a button stays down; once all are released, it clears.
            if (_latched && _gameButtonHeld())
                return true;
            _latched = false;
            return false;
        }
    }
    /// Movement is off while the pad drives the UI, but not while only the
    /// radial is open.
    public bool MovementOff => !RadialOpen && PadDrivesUi;
    public UiInputMode(
        Func<Control?> focusOwner, Func<InputDevice> device, Func<bool> gameButtonHeld)
    {
        _focusOwner = focusOwner;
        _device = device;
        _gameButtonHeld = gameButtonHeld;
    }
}
