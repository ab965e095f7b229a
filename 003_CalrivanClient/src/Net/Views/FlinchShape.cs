namespace Calrivan.Client.Net.Views;

/// <summary>How the brief flinch of a struck solid lands, per material: the tilt in degrees and
/// the push in metres.</summary>
public sealed record FlinchShape(float TiltDeg, float PushM);
