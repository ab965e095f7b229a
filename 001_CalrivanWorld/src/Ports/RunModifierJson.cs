/*
 * Builds a RunModifierDef from one JSON object, reading fields through DefJson helpers, hashing
 * family names with ContentId.Hash, and validating the finished def before returning it.
 */
namespace Calrivan.World.Ports;

using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

internal static class RunModifierJson
{
public static RunModifierDef Parse(JsonElement e)
{
DefJson.Only(e, "id", "price", "trigger", "block", "value",
"damage", "damage_by_family", "reach_mm", "duration_ticks", "count",
"passive", "family", "note"); // note: accepted, ignored
// Without a family, Family stays 0, which RatingFor reads as no required family.
var family = DefJson.OptStr(e, "family");
var block = DefJson.Enum<ModifierBlock>(e, "block");
var value = DefJson.Int(e, "value");
var def = new RunModifierDef(DefJson.Str(e, "id")) {
Price = DefJson.Int(e, "price"),
Trigger = DefJson.OptEnum<ModifierTrigger>(e, "trigger") ?? default,
Block = block, Value = value,
DamageRating = block == ModifierBlock.Damage ? value : DefJson.Int(e, "damage", 0),
ReachMm = DefJson.Int(e, "reach_mm", 0),
DurationTicks = DefJson.Int(e, "duration_ticks", 0),
Count = DefJson.Int(e, "count", 0),
Passive = DefJson.OptEnum<TalentEffect>(e, "passive") ?? default,
Family = family == null ? 0u : ContentId.Hash(family),
FamilyId = family,
};
if (e.TryGetProperty("damage_by_family", out var map)) {
var ids = new List<string>();
var ratings = new List<(uint Family, int Rating)>();
foreach (var p in map.EnumerateObject()) {
ids.Add(p.Name);
ratings.Add((ContentId.Hash(p.Name), p.Value.GetInt32()));
}
// Sorting by hash makes WriteCanonical output independent of JSON key order.
ratings.Sort((a, b) => a.Family.CompareTo(b.Family));
def = def with { FamilyRatingIds = ids.ToArray(), FamilyRatings = ratings.ToArray() };
}
RunModifierCheck.Validate(def);
return def;
}
}
