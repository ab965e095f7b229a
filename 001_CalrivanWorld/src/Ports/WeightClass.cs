namespace Calrivan.World.Ports;

/// <summary>The weight classes.</summary>
public enum WeightClass : byte { Light = 0, Medium = 1, Heavy = 2 }
