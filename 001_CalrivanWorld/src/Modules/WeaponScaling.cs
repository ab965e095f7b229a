using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>A weapon family and the power it scales to, in per-mille.</summary>
internal readonly record struct WeaponScaling(WeaponFamilyDef Family, int PowerPerMille);
