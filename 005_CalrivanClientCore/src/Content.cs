using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>One arrow impact, flattened for the boundary.</summary>
public readonly record struct ArrowImpact(
    ushort Id, uint Key, int X, int Y, int Vx, int Vy, ArrowEndReason Reason,
    SurfaceMaterial Material, bool Own, bool Bolt = false);

/// <summary>One arrow snapshot, flattened for the boundary.</summary>
public readonly record struct ArrowSample(
    ushort Id, int X, int Y, int Vx, int Vy,
    uint Key = 0, bool Own = false, bool Predicted = false,
    bool Burning = false, int Pierce = 0,
    AttackId Attack = AttackId.PlayerArrow, int StartX = 0, int StartY = 0,
    int RadiusMm = 60)
{
    // Anything other than the wooden arrow counts as a bolt.
    public bool Bolt => Attack is not AttackId.PlayerArrow;
}

/// <summary>One chat line, flattened for the boundary.</summary>
public readonly record struct ChatLine(
    uint MessageId, ChatKind Kind, byte Phrase, uint Entity, ulong CharacterId, string Name, string Text,
    string? Code = null, ushort Seq = 0)
{
    /// <summary>
    /// A line counts as a system line only because it carries a code. Kind is not consulted, so a
    /// line with a null Code stays a player line whatever its kind.
    /// </summary>
    public bool IsSystem => Code is not null;
}
