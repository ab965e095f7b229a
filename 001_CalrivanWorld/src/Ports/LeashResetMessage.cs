namespace Calrivan.World.Ports;

/// <summary>A leash reset notice. Unused payload: a message needs one.</summary>
public readonly record struct LeashResetMessage(int Unused);
