namespace Calrivan.Client.Net.Views;

/// <summary>What a blow on a surface looks and sounds like, per material: the debris colour,
/// how many chips fly, their size and stretch, their speed range, gravity and lifetime, and the
/// sound it plays.</summary>
public sealed record ImpactMaterial(
    Godot.Color Colour,
    int Count,
    float SizeM,
    float Stretch,
    float SpeedMin,
    float SpeedMax,
    float Gravity,
    float LifeS,
    string Sound);
