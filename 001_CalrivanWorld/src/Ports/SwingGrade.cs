namespace Calrivan.World.Ports;

/// <summary>What the timing played on this swing comes to.</summary>
public enum SwingGrade : byte { Miss = 0, Good = 1, Perfect = 2 }
