using System;
using Obririx;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// The feedback layer's dependencies gathered into one value: the settings store, the localizer, the key mappings,
/// the active input, the wall scale and the clock. They are injected rather than reached for through a singleton.
/// </summary>
public sealed record FeedbackServices(
    ISettingsStore Settings,
    ILocalizer Localizer,
    IKeyMappingRegistry? Keys = null,
    IActiveInput? Input = null,
    IUiScale? UiScale = null,
    Func<double>? Clock = null)
{
    /// <summary>The clock's present reading, in seconds; the monotonic host clock when none is injected.</summary>
    public double Now => Clock?.Invoke() ?? Time.GetTicksUsec() / 1_000_000.0;

    /// <summary>The active input device, keyboard/mouse when none is injected.</summary>
    public InputDevice Device => Input?.Device ?? InputDevice.KeyboardMouse;

    /// <summary>The wall scale, unity when none is injected.</summary>
    public float Scale => UiScale?.Current ?? 1f;

    /// <summary>
    /// The display name of the key bound to a logical action, or <see langword="null"/> when the action has no mapping or no display name.
    /// </summary>
    public string? KeyName(string actionId) =>
        Keys?.Mapping(actionId) is null ? null : Keys.KeyDisplayName(actionId) is { Length: > 0 } label ? label : null;
}
