using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Ui.Onboarding;

/// <summary>Pad bindings as people read them, used by every gamepad label.</summary>
public static class PadLabels
{
    /// <summary>"A", "RT", "D-pad down": Godot's own names read as joypad indices.</summary>
    public static string Of(InputBinding b) => b.Kind switch
    {
        BindingKind.PadButton => b.Pad switch
        {
            JoyButton.A => "A", JoyButton.B => "B", JoyButton.X => "X", JoyButton.Y => "Y",
            JoyButton.LeftShoulder => "LB", JoyButton.RightShoulder => "RB",
            JoyButton.LeftStick => "LS", JoyButton.RightStick => "RS",
            JoyButton.Start => "Start", JoyButton.Back => "Back",
            JoyButton.DpadUp => "D-pad up", JoyButton.DpadDown => "D-pad down",
            JoyButton.DpadLeft => "D-pad left", JoyButton.DpadRight => "D-pad right",
            _ => b.Pad.ToString(),
        },
        BindingKind.PadAxis => b.Axis switch
        {
            JoyAxis.TriggerLeft => "LT", JoyAxis.TriggerRight => "RT",
            JoyAxis.LeftX or JoyAxis.LeftY => "Left stick", _ => "Right stick",
        },
        _ => "",
    };
}
