namespace Calrivan.World.Ports;

/// <summary>A party sync message carrying a level.</summary>
public readonly record struct PartySyncMessage(int Level);
