namespace Calrivan.World.Ports;

/// <summary>What a door leads to: a shared cave or the zone's own dungeon.</summary>
public enum ZoneDoorKind : byte { SharedCave = 1, Dungeon = 2 }
