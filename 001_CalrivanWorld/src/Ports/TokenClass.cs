namespace Calrivan.World.Ports;

/// <summary>
/// Which of a weapon family's pools a swing draws from.
/// </summary>
public enum TokenClass : byte { None = 0, Melee = 1, Ranged = 2, Heavy = 3, Light = 4 }
