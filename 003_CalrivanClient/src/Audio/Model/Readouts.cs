namespace Calrivan.Client.Audio.Model;

/// <summary>
/// Records compare by value, so identical readouts are equal; Muted here is text, not a boolean.
/// </summary>
public sealed record StemReadout(string Name, string Role, float CurveDb, float GainDb, string Muted);

public sealed record LimiterReadout(float CeilingDb, float PreDb, float MasterPeakDb, float ReductionDb);

public sealed record DangerReadout(
    float Area,
    float Floor,
    float Awareness,
    float Level,
    float LeaveLeftS);
