namespace Calrivan.World.Ports;

/// <summary>An amount of XP granted, with the def that granted it.</summary>
public readonly record struct XpGrantedMessage(int Amount, uint SourceDef);
