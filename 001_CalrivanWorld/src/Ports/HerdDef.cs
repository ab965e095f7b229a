/*
 * Describes one grazing herd: where its pasture lies, which cows it holds, and the paces, timings
 * and petting windows that drive it. Parse reads these values from JSON and always calls Validate
 * before returning, so any HerdDef it returns has passed every range check. Validate also checks
 * that a worst-case trip fits the segment time, using TurnMs, MoveMs and LongestArcMm.
 * WriteCanonical writes the values in a fixed order, and that order must stay stable.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record HerdDef(string Id, int CentreX, int CentreY, int RadiusMm, long Seed, IReadOnlyList<string> Cows) : IDef
{
	public const string TypeName = "herd";
	public const int MaxBendDeg = 45;
	public const int MaxCows = 16;
	/// <summary>
	/// Computed once from Id at construction; WriteCanonical does not write it.
	/// </summary>
	public uint Hash { get; } = ContentId.Hash(Id);
	public int WalkMmPerS { get; init; }
	public int GrazeWalkMmPerS { get; init; }
	public int GrazeDriftMm { get; init; }
	public int SegmentMs { get; init; }
	public const int HomeOutPermille = 600;
	public int GrazePermille { get; init; }
	public int TurnDegPerS { get; init; }
	public int BendDeg { get; init; }
	public int EaseMs { get; init; }
	public const int PatchPermille = 380;
	public int BodyRadiusMm { get; init; }
	public int PetReachMm { get; init; }
	public int PetMs { get; init; }
	public int LickPermille { get; init; }
	public int LickFromMs { get; init; }
	public int LickToMs { get; init; }
	public void Validate()
	{
		if (!ContentId.IsValid(Id)) throw new FormatException($"herd id '{Id}' is not <pack>:<name>");
		if (Cows.Count is < 1 or > MaxCows) throw new FormatException($"{Id}: 1 to {MaxCows} cows");
		// The unsigned casts make negative coordinates wrap to large values, so only 0 to 2047999
		// passes; a seed of zero is allowed.
		if ((uint)CentreX >= 2048000u ||
			(uint)CentreY >= 2048000u ||
			RadiusMm is <= 0 || Seed < 0) throw new FormatException($"{Id}: the pasture must lie on the map, its radius and seed positive");
		if (WalkMmPerS is <= 0 || GrazeWalkMmPerS is <= 0 || GrazeDriftMm < 0 ||
			SegmentMs is <= 0 || GrazePermille is < 0 or > 1000) throw new FormatException($"{Id}: paces and segment_ms above 0, graze_drift_mm not negative, graze_permille 0 to 1000");
		if (TurnDegPerS <= 0 || BendDeg is < 0 or > MaxBendDeg ||
			EaseMs < 0) throw new FormatException($"{Id}: turn_deg_s above 0, bend_deg 0 to {MaxBendDeg}, ease_ms not negative");
		if (BodyRadiusMm is <= 0 || PetReachMm <= BodyRadiusMm || PetMs is <= 0 ||
			LickPermille is < 0 or > 1000 || LickFromMs < 0 || LickToMs < LickFromMs ||
			LickToMs >= PetMs) throw new FormatException($"{Id}: body_radius_mm above 0 and under pet_reach_mm, pet_ms above 0, lick_permille 0 to 1000, lick_from_ms to lick_to_ms inside pet_ms");
		// A lone cow may roam the whole diameter; a larger herd stays within a patch 380 permille
		// of the radius, e.g. radius 10000 with 3 cows gives 3800 × 2 = 7600.
		int span = (Cows.Count == 1 ? RadiusMm : (int)(RadiusMm * (long)PatchPermille / 1000)) * 2;
		// Worst trip: a half turn (128 of 256 steps) twice, a walk across the span's arc, and a
		// graze drift of 1.5 × GrazeDriftMm.
		long crossing = 2L * TurnMs(128) + MoveMs(LongestArcMm(span), WalkMmPerS) +
			MoveMs(LongestArcMm(GrazeDriftMm * 3 / 2), GrazeWalkMmPerS);
		// It must fit in two thirds of the segment, e.g. 30000 ms allows 20000 ms.
		if (crossing > SegmentMs - SegmentMs / 3) throw new FormatException($"{Id}: too wide to cross in segment_ms at walk_mm_s");
	}
	public static int ReachMm(int distMm) => distMm / 2;
	// Half a circle of the widest chord the district makes.
	public static int LongestArcMm(int distMm) => distMm * 3 / 2;
	/// <summary>
	/// Steps are 1/256 of a full turn; at 90°/s, 128 steps give 46080000 / 23040 = 2000 ms, and
	/// long arithmetic keeps the product from overflowing.
	/// </summary>
	public int TurnMs(int steps) => (int)(steps * 360L * 1000 / (256L * TurnDegPerS));
	public int MoveMs(int lenMm, int mmPerS) => (int)(lenMm * 1000L / mmPerS) + EaseRampMs(lenMm, mmPerS);
	/// <summary>
	/// The ease ramp is capped by the travel time itself, so a 200 ms move with EaseMs 500 adds
	/// only 200 ms.
	/// </summary>
	public int EaseRampMs(int lenMm, int mmPerS) => (int)IntMath.Min(EaseMs, lenMm * 1000L / mmPerS);
	public static HerdDef Parse(JsonElement e)
	{
		DefJson.Only(e, "id", "centre_mm", "radius_mm", "seed", "cows",
			"walk_mm_s", "graze_walk_mm_s", "graze_drift_mm", "segment_ms", "graze_permille",
			"turn_deg_s", "bend_deg", "ease_ms",
			"body_radius_mm", "pet_reach_mm", "pet_ms", "lick_permille", "lick_from_ms", "lick_to_ms");
		var (centreX, centreY) = QuestJson.Point(e.GetProperty("centre_mm"));
		HerdDef def = new(DefJson.Str(e, "id"), centreX, centreY, DefJson.Int(e, "radius_mm"), DefJson.Long(e, "seed"), DefJson.Strs(e, "cows")) {
			WalkMmPerS = DefJson.Int(e, "walk_mm_s"),
			GrazeWalkMmPerS = DefJson.Int(e, "graze_walk_mm_s"),
			GrazeDriftMm = DefJson.Int(e, "graze_drift_mm"),
			SegmentMs = DefJson.Int(e, "segment_ms"),
			GrazePermille = DefJson.Int(e, "graze_permille"),
			TurnDegPerS = DefJson.Int(e, "turn_deg_s"),
			BendDeg = DefJson.Int(e, "bend_deg"),
			EaseMs = DefJson.Int(e, "ease_ms"),
			BodyRadiusMm = DefJson.Int(e, "body_radius_mm"),
			PetReachMm = DefJson.Int(e, "pet_reach_mm"),
			PetMs = DefJson.Int(e, "pet_ms"),
			LickPermille = DefJson.Int(e, "lick_permille"),
			LickFromMs = DefJson.Int(e, "lick_from_ms"),
			LickToMs = DefJson.Int(e, "lick_to_ms"),
		};
		def.Validate();
		return def;
	}
	public void WriteCanonical(SimWriter w)
	{
		w.WriteString(Id); w.WriteInt32(CentreX); w.WriteInt32(CentreY); w.WriteInt32(RadiusMm);
		w.WriteInt64(Seed); w.WriteInt32(Cows.Count);
		foreach (var cow in Cows) w.WriteString(cow);
		// These fourteen values follow the cow ids in exactly this order.
		foreach (int k in new[] { WalkMmPerS, GrazeWalkMmPerS, GrazeDriftMm, SegmentMs, GrazePermille, TurnDegPerS, BendDeg, EaseMs, BodyRadiusMm, PetReachMm, PetMs, LickPermille, LickFromMs, LickToMs }) w.WriteInt32(k);
	}
}
