namespace Calrivan.ClientCore;

/// <summary>
/// One party mate as the HUD sees them (<c>scene-gameplay.md</c> §16). The server builds a frame
/// for every member — mates are real clients — and the HUD shows the members it has instead of
/// inventing names for the rest.
/// </summary>
public readonly record struct PartyFrame(
    ulong CharacterId,
    string Name,
    byte Level,
    byte WeightClass,
    bool Online,
    bool Leader,
    bool Self,
    int HealthPercent,
    bool Down,
    bool InInstance,
    uint Entity);

/// <summary>
/// A mate's recently-seen position, for the compass bearing. Positions only come with a world
/// snapshot and always for an instancemate (§21), hence the freshness window in the HUD.
/// </summary>
public readonly record struct PartyMatePosition(int X, int Y, long ReceivedMs);
