namespace Calrivan.World.Ports;

/// <summary>The discriminator between the two node kinds sharing one id space and catalog.</summary>
public enum TalentNodeKind : byte { Active = 1, Passive = 2 }
