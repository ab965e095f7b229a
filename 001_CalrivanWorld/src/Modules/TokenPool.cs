/*
 * Tracks four per-class token counts and the four latest landings for one holder. Add applies a
 * take's per-class counts with a sign, PushLand overwrites the smallest landing, and OffBeat and
 * Empty test landings against a 25 spacing.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Four counts and four recorded landings.</summary>
internal struct TokenPool
{
    public byte Melee, Ranged, Heavy, Light;
    public long Land0, Land1, Land2, Land3;
    public byte AuditMelee, AuditRanged, AuditHeavy, AuditLight;
    public const int Lands = 4;

    public readonly int Held(TokenClass c) => c switch
    {
        TokenClass.Melee => Melee,
        TokenClass.Ranged => Ranged,
        TokenClass.Heavy => Heavy,
        TokenClass.Light => Light,
        _ => 0,
    };

    /// <summary>
    /// Each count floors at zero: Melee 1 with a take counting 2 melee and sign -1 gives max(0, -1)
    /// = 0.
    /// </summary>
    public void Add(byte take, int sign)
    {
        Melee = (byte)IntMath.Max(0, Melee + sign * AttackTokens.Count(take, TokenClass.Melee));
        Ranged = (byte)IntMath.Max(0, Ranged + sign * AttackTokens.Count(take, TokenClass.Ranged));
        Heavy = (byte)IntMath.Max(0, Heavy + sign * AttackTokens.Count(take, TokenClass.Heavy));
        Light = (byte)IntMath.Max(0, Light + sign * AttackTokens.Count(take, TokenClass.Light));
    }

    public readonly long LandAt(int k) => k switch
    {
        0 => Land0,
        1 => Land1,
        2 => Land2,
        _ => Land3,
    };

    /// <summary>
    /// Ties go to the lowest slot; unused slots hold 0, so they fill before real landings while
    /// landings are positive.
    /// </summary>
    public void PushLand(long land)
    {
        var slot = 0;
        for (var k = 1; k < Lands; k++)
        {
            if (LandAt(k) < LandAt(slot)) slot = k;
        }
        switch (slot)
        {
            case 0: Land0 = land; break;
            case 1: Land1 = land; break;
            case 2: Land2 = land; break;
            default: Land3 = land; break;
        }
    }

    public readonly bool OffBeat(long land)
    {
        for (var k = 0; k < Lands; k++)
        {
            // Zero slots are unused and skipped; landing 100 against a stored 120 differs by 20,
            // so it is not off-beat.
            if (LandAt(k) != 0 && IntMath.Abs(land - LandAt(k)) < 25)
            {
                return false;
            }
        }
        return true;
    }

    public readonly bool Empty(long tick)
    {
        if ((Melee | Ranged | Heavy | Light) != 0) return false;
        for (var k = 0; k < Lands; k++)
        {
            // Landing 100 keeps the pool non-empty until tick 125.
            if (LandAt(k) + 25 > tick) return false;
        }
        return true;
    }
}
