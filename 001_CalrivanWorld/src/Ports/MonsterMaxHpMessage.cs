namespace Calrivan.World.Ports;

/// <summary>A monster's max HP — for the client HUD and presentation systems.</summary>
public readonly record struct MonsterMaxHpMessage(int MaxHp);
