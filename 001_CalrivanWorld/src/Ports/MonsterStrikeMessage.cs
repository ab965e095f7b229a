namespace Calrivan.World.Ports;

/// <summary>
/// A monster strike for client presentation. The client re-computes the footprint with
/// <see cref="Covers"/> so the telegraph/warning/fx all agree.
/// <see cref="Heading"/> and <see cref="SweepCw"/> are display-only.
/// </summary>
public readonly record struct MonsterStrikeMessage(
	int X0, int Y0, int X1, int Y1, int HalfWidthMm, int Damage)
{
	/// <summary>Which named attack this is (rings the ring, points the projectile).</summary>
	public AttackId Attack { get; init; } = AttackId.None;
	/// <summary>The footprint shape (default <see cref="StrikeShape.Lane"/> for old frames).</summary>
	public StrikeShape Shape { get; init; } = StrikeShape.Lane;
	/// <summary>Emitter lifetime in ticks.</summary>
	public int ActiveTicks { get; init; } = 1;
	/// <summary>Body motion overlay; <see cref="StrikeMotion.Still"/> = none (default for old frames).</summary>
	public StrikeMotion Motion { get; init; } = StrikeMotion.Still;
	/// <summary>Facing (0..255 = 0..2π, +z=0). Display-only (RangedCast spawn point). Optional field.</summary>
	public byte Heading { get; init; }
	/// <summary>Sweep direction true = CW. Display-only.</summary>
	public bool SweepCw { get; init; }
	/// <summary>RangedCast forward axis (normalized by GrowMinMm) + the spawn distance along it.
	/// Display-only. Optional fields.</summary>
	public int TravelX { get; init; }
	/// <summary>
	/// Pairs with TravelX; both stay 0 when a frame omits them, and a zero axis carries no
	/// direction.
	/// </summary>
	public int TravelY { get; init; }
	/// <summary>
	/// Covers never reads this or the travel axis, so changing them moves only where the RangedCast
	/// visual appears, never which points take damage. It is 0 when omitted.
	/// </summary>
	public int GrowMinMm { get; init; }

	/// <summary>Exact authoritative damage containment for the client's telegraph/fx.</summary>
	public bool Covers(int x, int y) => MonsterAttacks.Covers(
		Shape, x, y, X0, Y0, X1, Y1, HalfWidthMm);
}
