/*
 * Declares the run commands and RunModifierDef, whose RatingFor picks a damage rating from the
 * wielded main and ranged family hashes and whose WriteCanonical serializes the def's hash-based
 * fields in a fixed order.
 */
namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

public sealed record SetStairsCommand(
ObjectivePoint First, ObjectivePoint Second,
int RadiusMm, int RiseTicks, int PullTicks,
int Unmodified, int Leader) : Command;

public sealed record SetStairLeaderCommand(int Leader) : Command;

public sealed record RunRouteCommand(int Embers, int FreeRerolls,
int CreepAfterTicks = RunRouteCommand.KeepCreep, int CreepEveryTicks = 0) : Command
{
public const int KeepCreep = -1;
}

public sealed record RunModifierDef(string Id) : IDef
{
public const string TypeName = "run_modifier";

public const int MaxPrice = 10_000;
public const int MaxValue = 1000;
public const int MaxReachMm = 8000;
public const int MaxDurationTicks = 500;
public const int MaxCount = 4;

public static readonly TalentEffect[] RunSafePassives = [
TalentEffect.Riposte, TalentEffect.MendingGuard,
TalentEffect.GlacialGuard];

public uint Hash { get; } = ContentId.Hash(Id);
public int Price { get; init; }
public ModifierTrigger Trigger { get; init; }
public ModifierBlock Block { get; init; }
public int Value { get; init; }
public int DamageRating { get; init; }
public (uint Family, int Rating)[] FamilyRatings { get; init; } = [];
public int ReachMm { get; init; }
public int DurationTicks { get; init; }
public int Count { get; init; }
public TalentEffect Passive { get; init; }
public uint Family { get; init; }
public string FamilyId { get; init; }
public string[] FamilyRatingIds { get; init; } = [];

/// <summary>
/// With DamageRating 5, FamilyRatings holding (X, 9) and no Family, a main of X returns 9 and a
/// main of Y returns 5; with Family set, a match on either hand returns DamageRating and no match
/// returns 0.
/// </summary>
public int RatingFor(uint main, uint ranged)
{
// A zero DamageRating returns 0 here even when FamilyRatings has entries.
if (Block == ModifierBlock.Damage || DamageRating == 0) return DamageRating;
if (main == 0 && ranged == 0) return DamageRating;
if (Family != 0) return Family == main || Family == ranged ? DamageRating : 0;
// Ranged is looked up only when main is 0.
var family = main == 0 ? ranged : main;
foreach (var rating in FamilyRatings) if (rating.Family == family) return rating.Rating;
return DamageRating;
}

public static RunModifierDef Parse(System.Text.Json.JsonElement e)
=> RunModifierJson.Parse(e);

public void WriteCanonical(SimWriter w)
{
w.WriteString(Id);
w.WriteInt32(Price);
w.WriteByte((byte)Trigger);
w.WriteByte((byte)Block);
w.WriteInt32(Value);
w.WriteInt32(DamageRating);
w.WriteInt32(ReachMm);
w.WriteInt32(DurationTicks);
w.WriteInt32(Count);
w.WriteByte((byte)Passive);
w.WriteUInt32(Family);
// Only hashes are written; FamilyId and FamilyRatingIds strings stay out of the output.
w.WriteInt32(FamilyRatings.Length);
foreach (var rating in FamilyRatings) { w.WriteUInt32(rating.Family); w.WriteInt32(rating.Rating); }
}
}
