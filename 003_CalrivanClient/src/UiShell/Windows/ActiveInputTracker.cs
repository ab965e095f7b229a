using System;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Windows;

// Which hardware the player is reaching for, drawn from the last event they
// produced: a pressed key or button, a stick moved past the threshold, or any
// touch. A drift under the threshold leaves the reading where it was.
//
// Last and LastPad are process-wide: the last device used, written by Observe.
public partial class ActiveInputTracker : Node, IActiveInput
{
    // How far a stick must move before it counts as the pad.
    private const float StickThreshold = 0.35f;

    /// <summary>
    /// Holds the enum's default until the first event that counts.
    /// </summary>
    public InputDevice Device { get; private set; }
    public static InputDevice Last { get; private set; }

    // The device index of the last pad event that counted; meaningful only
    // when Last is the pad.
    public static int LastPad { get; private set; }
    public GlyphFamily GlyphFamily => GlyphFamily.Generic;
    public event Action Changed;

    public override void _Input(InputEvent @event)
    {
        // Changed fires only when the device switches, not on every event that counts.
        if (Observe(@event) is not { } device || device == Device)
        {
            return;
        }
        Device = device;
        Changed?.Invoke();
    }

    // The observation itself, a pure function of the event, so a test can drive
    // it directly as well as through _Input. The statics it writes are the
    // process-wide last-device-used.
    public static InputDevice? Observe(InputEvent @event)
    {
        // Releases give null, so letting go of a key or button never switches the device.
        InputDevice? device = @event switch
        {
            InputEventKey { Pressed: true } => InputDevice.KeyboardMouse,
            InputEventMouseButton { Pressed: true } => InputDevice.KeyboardMouse,
            InputEventJoypadButton { Pressed: true } => InputDevice.Gamepad,
            InputEventJoypadMotion m when Math.Abs(m.AxisValue) > StickThreshold => InputDevice.Gamepad,
            InputEventScreenTouch { Pressed: true } => InputDevice.Touch,
            _ => null,
        };
        if (device is { } d)
        {
            Last = d;
        }
        // Keyboard, mouse and touch leave LastPad at the index of the last pad that counted.
        if (device == InputDevice.Gamepad)
        {
            LastPad = @event.Device;
        }
        return device;
    }
}
