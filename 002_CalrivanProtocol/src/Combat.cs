using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>One hit in a death card's closing-hit history (ADR-0088 Q10).</summary>
public struct DeathCardHit : IEquatable<DeathCardHit>
{
	public uint Attacker;      // session-dense entity
	public byte AttackerGen;   // recycling-proofs the id (ADR-0050)
	public AttackId Attack;    // the same move id ui.attack.* localizes client-side
	public CombatOutcome Outcome;
	public int Damage;         // the displayed number
	public bool Equals(DeathCardHit o) => Attacker == o.Attacker && AttackerGen == o.AttackerGen
		&& Attack == o.Attack && Outcome == o.Outcome && Damage == o.Damage;
	public override bool Equals(object? obj) => obj is DeathCardHit o && Equals(o);
	public override int GetHashCode() => HashCode.Combine(Attacker, AttackerGen, Attack, Outcome, Damage);
	public override string ToString() => $"{Attack} by {Attacker}/{AttackerGen} {Outcome} dmg {Damage}";
}

/// <summary>Closing-hit history, capacity 3 (ADR-0088 Q10 locked).</summary>
public struct DeathCardHits : IEquatable<DeathCardHits>
{
	/// <summary>
	/// Three named fields hold the history inline with no array, so Capacity must match the field
	/// count.
	/// </summary>
	public const int Capacity = 3;
	public DeathCardHit Hit0;
	public DeathCardHit Hit1;
	public DeathCardHit Hit2;
	public int Count;
	/// <summary>
	/// Slots at or past Count throw even when the field still holds a value, so stale hits are
	/// never read.
	/// </summary>
	public readonly DeathCardHit this[int i] => i switch { 0 when Count > 0 => Hit0, 1 when Count > 1 => Hit1, 2 when Count > 2 => Hit2, _ => throw new ArgumentOutOfRangeException(nameof(i)) };
	public void Add(in DeathCardHit h)
	{
		// Slots fill 0, 1, 2; a fourth Add throws rather than dropping the oldest hit.
		switch (Count)
		{
			case 0: Hit0 = h; break;
			case 1: Hit1 = h; break;
			case 2: Hit2 = h; break;
			default: throw new InvalidOperationException("death hits full");
		}
		Count++;
	}
	/// <summary>
	/// Only the first Count hits are compared, so leftovers in unused slots never affect equality.
	/// </summary>
	public readonly bool Equals(DeathCardHits o) { if (Count != o.Count) return false; for (int i = 0; i < Count; i++) if (!this[i].Equals(o[i])) return false; return true; }
	public override readonly bool Equals(object? obj) => obj is DeathCardHits o && Equals(o);
	/// <summary>
	/// Unused slots hash as default, which agrees with Equals ignoring them.
	/// </summary>
	public override readonly int GetHashCode() => HashCode.Combine(Count, Count > 0 ? Hit0 : default, Count > 1 ? Hit1 : default, Count > 2 ? Hit2 : default);
}

/// <summary>One ADR-0079 observation, the single carrier from server to client.</summary>
public struct CombatEvent : IEquatable<CombatEvent>
{
	public CombatOutcome Outcome;
	public uint Attacker;
	public byte AttackerGen;
	public uint Target;
	public byte TargetGen;
	public int Damage;
	public long AtMs;          // server tick time: the server's clock, never the machine's
	// ADR-0088 ride-fields: zero unless the event's outcome carries them on the wire.
	public KillerKind KillerKind;
	public AttackId Attack;
	public DeathCardHits Hits;     // death events only
	public bool Crit;              // flags bit 0 (Q8)
	public DamageType Type;        // flags bits 1-3 (Q8/Q9)
	public DamageAffinity Affinity; // flags bits 4-5: the weighted side (Q9)
	public bool Burn;              // flags bit 6 (Q24)
	public bool Immune;            // flags bit 7: a blunt blow the target turned aside (Q20)
	public byte Reaction;          // Reaction fruit: ReactionDanger level
	public PracticeDrill Drill;    // which practice drill the flagged touch is part of
	/// <summary>The player-hit blocks (ADR-0085 Q4 amended; ADR-0088 Q10):
	/// outcomes that carry a flags byte on the wire - the attacker's Hit..Slain range.</summary>
	public static bool IsPlayerHit(CombatOutcome o) => (byte)o is >= (byte)CombatOutcome.Hit and <= (byte)CombatOutcome.Slain;
	/// <summary>
	/// Hits compares through DeathCardHits.Equals, which looks only at filled slots.
	/// </summary>
	public bool Equals(CombatEvent o) => Outcome == o.Outcome && Attacker == o.Attacker && AttackerGen == o.AttackerGen
		&& Target == o.Target && TargetGen == o.TargetGen && Damage == o.Damage && AtMs == o.AtMs
		&& KillerKind == o.KillerKind && Attack == o.Attack && Hits.Equals(o.Hits) && Crit == o.Crit && Type == o.Type && Affinity == o.Affinity && Burn == o.Burn && Immune == o.Immune && Reaction == o.Reaction && Drill == o.Drill;
	public override bool Equals(object? obj) => obj is CombatEvent o && Equals(o);
	/// <summary>
	/// The hash uses a subset of the fields Equals compares, so equal events still hash alike.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(Outcome, Attacker, Target, Damage, AtMs);
	public override string ToString() => $"{Outcome} {Attacker}/{AttackerGen} -> {Target}/{TargetGen} dmg {Damage}{(Crit ? " crit" : "")} @{AtMs}";
	/// <summary>
	/// Known outcome bytes are 1..8, 16..25 and 32..36; the reader refuses the gaps between them.
	/// </summary>
	public static bool IsKnown(byte outcome) => outcome is >= 1 and <= 8 or >= 16 and <= 25 or >= 32 and <= 36;
}
