using System;

namespace Calrivan.Client.DevPanel;

/// <summary>
/// One editable value. Persisted by <see cref="Id" />; <see cref="Label" /> is what the GUI shows.
///
/// A hierarchy rather than a Type plus string bounds: a range can't be left off a setting that
/// needs one.
/// </summary>
public abstract record DevSetting(string Id, string Label, string Group);

/// <summary>a slider, with a readout beside it</summary>
public sealed record FloatSetting(string Id, string Label, string Group, float Min, float Max, float Default, float Step = 0.01f) : DevSetting(Id, Label, Group)
{
    /// <summary>non-finite reads as the default, so a NaN from a json file never gets through</summary>
    public float Clamp(float value) => !float.IsFinite(value) ? Default : System.Math.Clamp(value, Min, Max);
}

/// <summary>on/off - a check box</summary>
public sealed record BoolSetting(string Id, string Label, string Group, bool Default) : DevSetting(Id, Label, Group);
