using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// How an action is bound: a key (optionally with modifiers), a mouse button, a pad
/// button or one direction of a pad axis.
/// </summary>
public readonly record struct InputBinding(
    BindingKind Kind,
    Key Key,
    KeyLocation Location,
    MouseButton Button)
{
    public static readonly InputBinding NoKey = default;

    /// <summary>An axis tilted past this counts as pressed.</summary>
    public const float PadAxisThreshold = 0.5f;

    /// <summary>The order a chord's modifiers are listed in.</summary>
    public static readonly IReadOnlyList<KeyModifiers> ModifierOrder =
    [
        KeyModifiers.Ctrl,
        KeyModifiers.Shift,
        KeyModifiers.Alt,
        KeyModifiers.Meta,
    ];

    /// <summary>Carried on a key capture so <c>Ctrl+C</c> stores as one chord, the form
    /// <see cref="Godot.InputMap"/> tests against.</summary>
    public KeyModifiers Modifiers { get; init; } = KeyModifiers.None;

    /// <summary>Bound on a <see cref="BindingKind.PadButton"/> capture.</summary>
    public JoyButton Pad { get; init; }

    /// <summary>Bound on a <see cref="BindingKind.PadAxis"/> capture; see <see cref="AxisSign"/>.</summary>
    public JoyAxis Axis { get; init; }

    /// <summary>Which way the stick is pushed, so full-left and full-right are two actions.</summary>
    public int AxisSign { get; init; }

    /// <summary>True for a key binding that carries modifiers.</summary>
    public bool IsChord => Kind == BindingKind.Key && Modifiers != KeyModifiers.None;

    /// <summary>
    /// Modifiers start at None; use the overload below for a chord. Record equality also compares
    /// Modifiers, Pad, Axis and AxisSign, not just the positional fields.
    /// </summary>
    public static InputBinding Of(Key key, KeyLocation location = KeyLocation.Unspecified) =>
        new(BindingKind.Key, key, location, MouseButton.None);

    /// <summary>
    /// Location is kept, so left and right variants of the same chord stay distinct bindings.
    /// </summary>
    public static InputBinding Of(Key key, KeyModifiers modifiers, KeyLocation location = KeyLocation.Unspecified) =>
        Of(key, location) with { Modifiers = modifiers };

    public static InputBinding Of(MouseButton button) =>
        new(BindingKind.MouseButton, Key.None, KeyLocation.Unspecified, button);

    /// <summary>
    /// Only Pad carries the button; Key and Button hold their None values.
    /// </summary>
    public static InputBinding Of(JoyButton button) =>
        new(BindingKind.PadButton, Key.None, KeyLocation.Unspecified, MouseButton.None) { Pad = button };

    /// <summary>
    /// Any sign folds to ±1, zero included: Of(axis, -3) has AxisSign -1 and Of(axis, 0) has +1.
    /// </summary>
    public static InputBinding Of(JoyAxis axis, int sign) =>
        new(BindingKind.PadAxis, Key.None, KeyLocation.Unspecified, MouseButton.None)
        {
            Axis = axis,
            AxisSign = sign < 0 ? -1 : 1,
        };

    /// <summary>The modifiers set in <paramref name="modifiers"/>, in
    /// <see cref="ModifierOrder"/>.</summary>
    public static IEnumerable<KeyModifiers> ModifiersInOrder(KeyModifiers modifiers)
    {
        // Output follows ModifierOrder, not flag order: Shift | Ctrl yields Ctrl, then Shift.
        foreach (var modifier in ModifierOrder)
            if (modifiers.HasFlag(modifier)) yield return modifier;
    }

    /// <summary>
    /// The chord bit a key capture of <paramref name="key"/> should store, or
    /// <see cref="KeyModifiers.None"/> when the key is not a modifier.
    /// </summary>
    public static KeyModifiers ModifierOf(Key key) => key switch
    {
        Key.Shift => KeyModifiers.Shift,
        Key.Ctrl => KeyModifiers.Ctrl,
        Key.Alt => KeyModifiers.Alt,
        Key.Meta => KeyModifiers.Meta,
        _ => KeyModifiers.None,
    };
}
