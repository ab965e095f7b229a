/*
 * Tracks held state for keys, mouse buttons, pad buttons and pad axis directions from Godot input
 * events passed to Feed, and answers Held, Down and Up queries against the current process frame.
 * Each press also records whether a text field had focus or the pointer was over UI, and guarded
 * queries ignore those presses; the Unguarded view skips that filter. Reconcile clears held
 * entries that a caller-supplied check no longer reports pressed. Down and Up compare stored
 * frames with the clock, so they report a change only in the frame it was fed.
 */
using System;
using System.Collections.Generic;
using Calrivan.Client.Settings.Contracts;
using Godot;

namespace Calrivan.Client.Settings.KeyInput;

public sealed class InputState : IInputState
{
    private readonly Func<ulong> _frame;
    /// <summary>
    /// One entry per binding with modifiers cleared, so Ctrl+A and A share the A entry; the
    /// modifiers present at press time are kept in the entry instead.
    /// </summary>
    private readonly Dictionary<InputBinding, Entry> _entries = new();

    public InputState(Func<ulong>? frameClock = null)
    {
        _frame = frameClock ?? Engine.GetProcessFrames;
        Unguarded = new UnguardedView(this);
    }

    public bool TextFieldFocused { get; set; }

    public bool PointerOverUi { get; set; }

    public IInputState Unguarded { get; }

    /// <summary>
    /// Any other IInputState implementation is returned unchanged.
    /// </summary>
    public static IInputState WithoutTypingGuard(IInputState input) =>
        input is InputState state ? state.Unguarded : input;

    public static bool TryRead(
        InputEvent e,
        out InputBinding binding,
        out bool pressed)
    {
        switch (e)
        {
            case InputEventKey key:
                // Uses the physical keycode when the event has one and falls back to the logical
                // keycode otherwise.
                var keycode = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
                pressed = key.Pressed;
                // Removes the modifier that ModifierOf maps the key itself to, so a modifier key
                // is not counted as a modifier of its own press.
                var modifiers = EventModifiers(key) & ~InputBinding.ModifierOf(keycode);
                binding = keycode == Key.None
                    ? InputBinding.NoKey
                    : InputBinding.Of(keycode, modifiers, key.Location);
                // A key event with no keycode in either field yields NoKey and false.
                return keycode != Key.None;

            case InputEventMouseButton { ButtonIndex: not MouseButton.None } mouse:
                pressed = mouse.Pressed;
                binding = InputBinding.Of(mouse.ButtonIndex);
                return true;

            case InputEventJoypadButton { ButtonIndex: not JoyButton.Invalid } pad:
                pressed = pad.Pressed;
                binding = InputBinding.Of(pad.ButtonIndex);
                return true;

            default:
                pressed = false;
                binding = InputBinding.NoKey;
                return false;
        }
    }

    private static KeyModifiers EventModifiers(InputEventWithModifiers withModifiers)
    {
        var modifiers = KeyModifiers.None;
        if (withModifiers.CtrlPressed) modifiers |= KeyModifiers.Ctrl;
        if (withModifiers.ShiftPressed) modifiers |= KeyModifiers.Shift;
        if (withModifiers.AltPressed) modifiers |= KeyModifiers.Alt;
        if (withModifiers.MetaPressed) modifiers |= KeyModifiers.Meta;
        return modifiers;
    }

    public void Feed(InputEvent e)
    {
        // Axis motion is handled before the echo check and split into two directional bindings.
        if (e is InputEventJoypadMotion motion)
        {
            FeedAxis(motion);
            return;
        }

        if (e.IsEcho() || !TryRead(e, out var read, out var pressed))
        {
            return;
        }

        Feed(e, read, pressed);
    }

    private void FeedAxis(InputEventJoypadMotion motion)
    {
        if (motion.Axis == JoyAxis.Invalid)
        {
            return;
        }

        // A value of 0.7 presses the +1 binding and releases -1, and 0.3 releases both; Feed
        // ignores repeats of the same state, so further motion on one side leaves the frames
        // alone.
        Feed(motion, InputBinding.Of(motion.Axis, 1), motion.AxisValue >= 0.5f);
        Feed(motion, InputBinding.Of(motion.Axis, -1), motion.AxisValue <= -0.5f);
    }

    private void Feed(InputEvent e, InputBinding read, bool pressed)
    {
        var binding = read with { Modifiers = KeyModifiers.None };

        // A missing entry reads as the default struct: not held, with null frames.
        _entries.TryGetValue(binding, out var entry);
        // Only transitions are recorded; a press while already held or a release while not held
        // changes nothing.
        if (pressed == entry.Held)
        {
            return;
        }

        entry.Held = pressed;
        if (pressed)
        {
            if (InputTrace.On)
            {
                InputTrace.Line(
                    $"press {binding.Kind} key={binding.Key} button={binding.Button}" +
                    $" ui={PointerOverUi} typing={TextFieldFocused}");
            }

            entry.PressedFrame = _frame();
            // Captured at press time, so a key pressed inside a text field stays inert for guarded
            // queries until it is pressed again, even after focus leaves.
            entry.Typed = TextFieldFocused;
            entry.UiClick = PointerOverUi && binding.Kind == BindingKind.MouseButton;
            // False only for a key event without a physical keycode; EngineStillPressed uses it to
            // choose the physical or the logical key query.
            entry.Physical = e is not InputEventKey key || key.PhysicalKeycode != Key.None;
            // Joins the event's modifier flags with those of held key entries; ModifiersMatch
            // compares this value exactly for chord bindings.
            entry.PressedModifiers =
                (read.Modifiers | HeldModifiers()) & ~InputBinding.ModifierOf(binding.Key);
        }
        else
        {
            entry.ReleasedFrame = _frame();
        }

        // Entry is a struct, so the changed copy has to be stored back.
        _entries[binding] = entry;
    }

    private KeyModifiers HeldModifiers()
    {
        var modifiers = KeyModifiers.None;
        foreach (var (binding, entry) in _entries)
        {
            if (entry.Held && binding.Kind == BindingKind.Key)
            {
                modifiers |= InputBinding.ModifierOf(binding.Key);
            }
        }

        return modifiers;
    }

    public void ReleaseAll()
    {
        // Every held entry is marked released at the current frame, so Up can report it this
        // frame.
        Reconcile((_, _) => false);
    }

    /// <summary>
    /// Collects lost bindings first and updates them in a second pass; returns how many were
    /// released, all given the same release frame.
    /// </summary>
    public int Reconcile(Func<InputBinding, bool, bool> stillPressed)
    {
        List<InputBinding>? lost = null;
        foreach (var (binding, entry) in _entries)
        {
            if (entry.Held && !stillPressed(binding, entry.Physical))
            {
                (lost ??= []).Add(binding);
            }
        }

        if (lost is null)
        {
            return 0;
        }

        var frame = _frame();
        foreach (var binding in lost)
        {
            var entry = _entries[binding];
            entry.Held = false;
            entry.ReleasedFrame = frame;
            _entries[binding] = entry;
        }

        return lost.Count;
    }

    /// <summary>
    /// Pad entries do not record a device, so pad buttons and axes are checked across all connected
    /// pads.
    /// </summary>
    public static bool EngineStillPressed(InputBinding b, bool physical) => b.Kind switch
    {
        BindingKind.Key => physical ? Input.IsPhysicalKeyPressed(b.Key) : Input.IsKeyPressed(b.Key),
        BindingKind.MouseButton => Input.IsMouseButtonPressed(b.Button),
        BindingKind.PadButton => AnyPad(device => Input.IsJoyButtonPressed(device, b.Pad)),
        BindingKind.PadAxis => AnyPad(device => Input.GetJoyAxis(device, b.Axis) * b.AxisSign >= 0.5f),
        _ => false,
    };

    private static bool AnyPad(Func<int, bool> pressed)
    {
        var devices = Input.GetConnectedJoypads();
        if (devices.Count == 0)
        {
            // With no pads connected it checks device 0 alone.
            return pressed(0);
        }

        foreach (var device in devices)
        {
            if (pressed(device))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Matches(InputBinding wanted, InputBinding physical, Entry entry)
    {
        if (wanted.Kind != physical.Kind)
        {
            return false;
        }

        return wanted.Kind switch
        {
            BindingKind.Key =>
                SameKey(wanted, physical)
                && ModifiersMatch(wanted, entry),
            BindingKind.MouseButton => wanted.Button == physical.Button,
            BindingKind.PadButton => wanted.Pad == physical.Pad,
            BindingKind.PadAxis => wanted.Axis == physical.Axis && wanted.AxisSign == physical.AxisSign,
            _ => false,
        };
    }

    private static bool SameKey(InputBinding wanted, InputBinding physical)
    {
        if (wanted.Key != physical.Key)
        {
            return false;
        }

        // An Unspecified location in the wanted binding matches either side, such as left or right
        // Shift.
        return wanted.Location == KeyLocation.Unspecified || wanted.Location == physical.Location;
    }

    private static bool ModifiersMatch(InputBinding wanted, Entry entry)
    {
        // Non-chord bindings ignore modifiers; chords need exact equality, so a Ctrl+Shift+A press
        // does not satisfy Ctrl+A.
        return !wanted.IsChord || entry.PressedModifiers == wanted.Modifiers;
    }

    public bool Held(InputBinding binding) => Held(binding, guarded: true);

    public bool Down(InputBinding binding) => Down(binding, guarded: true);

    public bool Up(InputBinding binding) => Up(binding, guarded: true);

    /// <summary>
    /// Guarded mouse presses are inert when made over UI; keys are inert while a text field has
    /// focus or when the press began in one; pad input is never inert.
    /// </summary>
    private bool Inert(InputBinding physical, Entry entry, bool guarded)
    {
        if (!guarded)
        {
            return false;
        }

        if (physical.Kind == BindingKind.MouseButton)
        {
            return entry.UiClick;
        }

        if (physical.Kind != BindingKind.Key)
        {
            return false;
        }

        return TextFieldFocused || entry.Typed;
    }

    private bool Counts(InputBinding wanted, InputBinding physical, Entry entry, bool guarded)
    {
        return Matches(wanted, physical, entry) && !Inert(physical, entry, guarded);
    }

    private bool Held(InputBinding binding, bool guarded)
    {
        if (binding.Kind == BindingKind.None)
        {
            return false;
        }

        foreach (var (physical, entry) in _entries)
        {
            if (entry.Held && Counts(binding, physical, entry, guarded))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a matching entry was pressed this frame and no other matching entry is held from
    /// an earlier frame; a press and release in the same frame still counts.
    /// </summary>
    private bool Down(InputBinding binding, bool guarded)
    {
        if (binding.Kind == BindingKind.None)
        {
            return false;
        }

        var frame = _frame();
        var sawPress = false;
        foreach (var (physical, entry) in _entries)
        {
            if (!Counts(binding, physical, entry, guarded))
            {
                continue;
            }

            if (entry.PressedFrame == frame)
            {
                sawPress = true;
            }
            else if (entry.Held)
            {
                // With left and right Shift both matching, pressing right Shift while left is
                // already held gives false.
                return false;
            }
        }

        return sawPress;
    }

    /// <summary>
    /// True when a matching entry was released this frame and none is still held; a key pressed in
    /// a text field gives no guarded Up.
    /// </summary>
    private bool Up(InputBinding binding, bool guarded)
    {
        if (binding.Kind == BindingKind.None)
        {
            return false;
        }

        var frame = _frame();
        var sawRelease = false;
        foreach (var (physical, entry) in _entries)
        {
            if (!Counts(binding, physical, entry, guarded))
            {
                continue;
            }

            if (entry.Held)
            {
                return false;
            }

            if (entry.ReleasedFrame == frame)
            {
                sawRelease = true;
            }
        }

        return sawRelease;
    }

    /// <summary>
    /// Shares the owner's entries and skips only the Inert check.
    /// </summary>
    private sealed class UnguardedView(InputState state) : IInputState
    {
        public bool Held(InputBinding binding) => state.Held(binding, guarded: false);

        public bool Down(InputBinding binding) => state.Down(binding, guarded: false);

        public bool Up(InputBinding binding) => state.Up(binding, guarded: false);
    }

    /// <summary>
    /// Null frames mean the binding was never pressed or never released.
    /// </summary>
    private struct Entry
    {
        public bool Held;
        public ulong? PressedFrame;
        public ulong? ReleasedFrame;
        public bool Physical;
        public KeyModifiers PressedModifiers;
        public bool Typed;
        public bool UiClick;
    }
}
