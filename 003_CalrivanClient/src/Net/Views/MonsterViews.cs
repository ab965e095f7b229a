using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The client's table of how each monster species looks: its model, glow swatch, rig, motion and
/// scale. Entries are keyed by the 32-bit content id of the species path (ContentId.Hash) and come
/// from the shipped table (MonsterViewLoader.Shipped).
/// </summary>
public static class MonsterViews
{
    /// <summary>The root wolf's view, used when the shipped table has no entry for the root wolf.</summary>
    public static readonly Entry Fallback = new("tardale:root_wolf", "rootwolf", "dryrot_glow", null, MonsterMotion.Wolf);

    /// <summary>
    /// Loaded on first lookup, not at type initialisation. Lazy's default mode lets only one thread
    /// run the loader.
    /// </summary>
    private static readonly Lazy<Dictionary<uint, Entry>> s_bySpecies = new(MonsterViewLoader.Shipped);

    /// <summary>The root wolf's entry from the table, or <see cref="Fallback"/> when the table has none.</summary>
    public static Entry Default => s_bySpecies.Value.TryGetValue(ContentId.Hash("tardale:root_wolf"), out var e) ? e : Fallback;

    /// <summary>The entry for <paramref name="species"/> — <see cref="Default"/> when it is 0 or has none.</summary>
    public static Entry For(uint species) => species != 0 && s_bySpecies.Value.TryGetValue(species, out var e) ? e : Default;

    /// <summary>
    /// Every model a lookup of this table can resolve to, deduplicated, the default entry's included.
    /// </summary>
    public static IEnumerable<string> Models()
    {
        // Seeded with Default so the fallback wolf's model is listed even when the table has no
        // root wolf entry.
        var models = new HashSet<string>(StringComparer.Ordinal) { Default.Model };
        foreach (var e in s_bySpecies.Value.Values) models.Add(e.Model);
        return models;
    }

    /// <summary>
    /// The entry for a species given by its path.
    /// </summary>
    /// <param name="species">The species path; it is hashed to its content id.</param>
    public static Entry For(string species) => For(ContentId.Hash(species));

    /// <summary>
    /// Only Species, Model and GlowSwatch are required. Rig and Motion default to null and Scale to
    /// 1.
    /// </summary>
    public sealed record Entry(string Species, string Model, string GlowSwatch, MonsterRig? Rig = null, MonsterMotion? Motion = null, float Scale = 1f);
}
