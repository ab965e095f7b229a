using Obririx.Net;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>ADR-0079's packet body (ADR-0088 Q10 fields extended):
/// per event u8 outcome | varu attacker | u8 attacker_gen | varu target |
/// u8 target_gen | varu damage | varu ago, then the outcome's rides.</summary>
public static class CombatEventsPacket
{
	public const int MaxEvents = 48;
	/// <summary>The death-card block's own tighter bound (ADR-0088 Q10 locked): a
	/// lag burst of corpses can never displace live combat traffic.</summary>
	public const int MaxDownEvents = 4;
	/// <summary>
	/// Each varu is counted at 5 bytes: 1+5+1+5+1+5+5+1 = 24, so MaxSize = 6 + 48×24 + 4×42 = 1326.
	/// </summary>
	public const int MaxEventSize = 1 + 5 + 1 + 5 + 1 + 5 + 5 + 1; // plus one ride byte
	/// <summary>Player-hit flags bits (Q8 crit, Q9 element types and weighting, Q24 burn).</summary>
	public const byte FlagCrit = 0b0_0001;
	/// <summary>
	/// Flags byte: bit 0 crit, bits 1-3 type, bits 4-5 affinity, bit 6 burn, bit 7 immune; crit
	/// with type 2 and affinity 1 gives 1 | 2&lt;&lt;1 | 1&lt;&lt;4 = 21.
	/// </summary>
	public const int TypeShift = 1;
	public const int AffinityShift = 4;
	public const byte FlagBurn = 0b100_0000;
	/// <summary>A blunt smash on an armored target that bounced off (Q20): the displayed damage is 0 and the segment shows a steel clank, never a drowned 0.</summary>
	public const byte FlagImmune = 0b1000_0000;
	/// <summary>varu attacker + u8 gen + u8 attack + u8 outcome + varu damage.</summary>
	public const int MaxDeathHitSize = 5 + 1 + 1 + 1 + 5;
	/// <summary>u8 killer kind + u8 AttackId + u8 hits + the hits.</summary>
	public const int MaxDeathBlockSize = 1 + 1 + 1 + DeathCardHits.Capacity * MaxDeathHitSize;
	/// <summary>Header + MaxEvents full events + MaxDownEvents death blocks.</summary>
	public const int MaxSize = 6 + MaxEvents * MaxEventSize + MaxDownEvents * MaxDeathBlockSize;
	public const int MsPerTick = 20; // a server tick is 20 ms (ADR-0005)

	/// <summary>The player-hit ride byte for a section (crit + element type/affinity + burn).</summary>
	public static byte Flags(in CombatEvent e) => (byte)((e.Crit ? FlagCrit : 0) | (((int)e.Type & 0b111) << TypeShift) | (((int)e.Affinity & 0b11) << AffinityShift) | (e.Burn ? FlagBurn : 0) | (e.Immune ? FlagImmune : 0));

	/// <summary>
	/// Reads the body after the type byte and returns the event count; dest must hold at least that
	/// many.
	/// </summary>
	public static int Read(ref WireReader r, out uint tick, Span<CombatEvent> dest)
	{
		tick = r.U32();
		uint n = r.VarU();
		// The count is checked against both MaxEvents and dest before any event is read, so an
		// oversized list fails before it can overrun dest.
		if (n > MaxEvents || n > (uint)dest.Length) throw new FormatException("bad combat event count");
		// The cast widens before the multiply so a large tick cannot wrap in 32 bits; tick 500
		// gives 10,000 ms.
		long nowMs = tick * (long)MsPerTick;
		int downs = 0;
		for (int i = 0; i < (int)n; i++)
		{
			byte outcome = r.U8();
			if (!CombatEvent.IsKnown(outcome)) throw new FormatException("bad combat outcome");
			uint attacker = r.VarU();
			byte gen = r.U8();
			uint target = r.VarU();
			byte targetGen = r.U8();
			uint damage = r.VarU();
			// Damage above int.MaxValue is refused so the int cast stays non-negative.
			if (damage > int.MaxValue) throw new FormatException("bad combat damage");
			uint ago = r.VarU();
			// The initializer builds a fresh event, so Hits starts at Count 0 even when dest is
			// reused; with tick 500 and ago 40, AtMs is 9,960.
			dest[i] = new CombatEvent
			{
				Outcome = (CombatOutcome)outcome,
				Attacker = attacker,
				AttackerGen = gen,
				Target = target,
				TargetGen = targetGen,
				Damage = (int)damage,
				AtMs = nowMs - ago,
			};
			// Rides follow in a fixed order (flags, then zone rides, then the death block) that
			// must match the writer.
			if (CombatEvent.IsPlayerHit((CombatOutcome)outcome))
			{
				byte flags = r.U8();
				dest[i].Crit = (flags & FlagCrit) != 0;
				dest[i].Immune = (flags & FlagImmune) != 0;
				dest[i].Type = (DamageType)((flags >> TypeShift) & 0b111);
				dest[i].Affinity = (DamageAffinity)((flags >> AffinityShift) & 0b11);
				dest[i].Burn = (flags & FlagBurn) != 0;
			}
			// The reaction's altitude ride: how close the touch came.
			if (outcome == (byte)CombatOutcome.Reaction) dest[i].Reaction = r.U8();
			// The drill ride: which practice drill the touch is part of.
			if (outcome == (byte)CombatOutcome.Practice) dest[i].Drill = (PracticeDrill)r.U8();
			if (outcome == (byte)CombatOutcome.EntityDown)
			{
				// Validated client-side off the network.
				if (++downs > MaxDownEvents) throw new FormatException("too many down events");
				// The ref writes straight into dest, so Hits.Add updates the stored event rather
				// than a copy.
				ref var e = ref dest[i];
				e.KillerKind = (KillerKind)r.U8();
				e.Attack = (AttackId)r.U8();
				byte nHits = r.U8();
				// Checked before the loop, so Add never receives a fourth hit.
				if (nHits > DeathCardHits.Capacity) throw new FormatException("bad death hit count");
				for (int h = 0; h < nHits; h++)
				{
					uint hitAttacker = r.VarU();
					byte hitGen = r.U8();
					byte hitAttack = r.U8();
					byte hitOutcome = r.U8();
					// Only Hit..Slain outcomes may appear in a death card's history.
					if (hitOutcome is < (byte)CombatOutcome.Hit or > (byte)CombatOutcome.Slain) throw new FormatException("bad death hit outcome");
					uint hitDamage = r.VarU();
					if (hitDamage > int.MaxValue) throw new FormatException("bad death hit damage");
					e.Hits.Add(new DeathCardHit
					{
						Attacker = hitAttacker,
						AttackerGen = hitGen,
						Attack = (AttackId)hitAttack,
						Outcome = (CombatOutcome)hitOutcome,
						Damage = (int)hitDamage,
					});
				}
			}
		}
		// n is at most 48 here, so the cast is exact.
		return (int)n;
	}
}
