using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Descent.Model;

/// <summary>
/// The running game's content ledger on the client: the modifier ids it may
/// surface — a wire hash maps back to its id for the i18n keys and the FX
/// layer — and the kit-pick axes.
/// </summary>
public static class RunCatalog
{
    /// <summary>
    /// Key of a modifier the wire names but this client's ledger does not
    /// carry.
    /// </summary>
    public const string UnknownModifierKey = "descent.mod.unknown";

    /// <summary>
    /// A family's position is the number FamilyKey and Pick take, so reordering changes what a
    /// number names. Out-of-range numbers clamp to the first or last entry.
    /// </summary>
    public static readonly IReadOnlyList<string> Families = ["sword_shield", "two_handed", "bow", "staff"];

    /// <summary>
    /// Weights follow the same rule: the position is the number, and out-of-range numbers clamp.
    /// </summary>
    public static readonly IReadOnlyList<string> Weights = ["light", "medium", "heavy"];

    /// Every modifier id the client knows, in the host's order.
    public static readonly IReadOnlyList<string> Modifiers =
    [
        "base:mod_whetstone",
        "base:mod_flint_edge",
        "base:mod_oak_heart",
        "base:mod_bark_skin",
        "base:mod_guard_shockwave",
        "base:mod_guard_embers",
        "base:mod_ember_trail",
        "base:mod_pyre_axe",
        "base:mod_split_shot",
        "base:mod_bow_burst",
        "base:mod_riposte",
        "base:mod_mending_guard",
        "base:mod_glacial_guard",
        "base:mod_cinder_heal",
        "base:mod_ember_greed",
    ];

    /// <summary>
    /// The modifier id a wire hash names, or null for the empty slot and any
    /// hash this client's ledger does not carry.
    /// </summary>
    public static string? ModifierId(uint hash) =>
        hash != 0 && ByHash.TryGetValue(hash, out var id) ? id : null;

    /// <summary>
    /// "base:mod_whetstone" gives "descent.mod.base.mod_whetstone.name".
    /// </summary>
    public static string ModifierNameKey(string id) => "descent.mod." + id.Replace(':', '.') + ".name";

    public static string ModifierDoesKey(string id) => "descent.mod." + id.Replace(':', '.') + ".does";

    /// <summary>
    /// Family 9 reads as staff and -1 as sword_shield.
    /// </summary>
    public static string FamilyKey(int family) => "descent.kit.family." + Families[Math.Clamp(family, 0, Families.Count - 1)];

    public static string WeightKey(int weight) => "descent.kit.weight." + Weights[Math.Clamp(weight, 0, Weights.Count - 1)];

    public static string WeightLineKey(int weight) => WeightKey(weight) + ".line";

    /// <summary>
    /// One loadout pick in the wire form (<see cref="Calrivan.Protocol.KitPick"/>),
    /// the axes clamped to the catalog so a stepper can overshoot free.
    /// </summary>
    public static byte Pick(int family, int weight) =>
        Calrivan.Protocol.KitPick.Of(Math.Clamp(family, 0, Families.Count - 1), Math.Clamp(weight, 0, Weights.Count - 1));

    /// <summary>
    /// Called by the ByHash initializer, which sits after Modifiers. Static fields initialize in
    /// textual order, so Modifiers is set by then. If two ids hash alike, the later one wins.
    /// </summary>
    private static Dictionary<uint, string> Index()
    {
        var byHash = new Dictionary<uint, string>();
        foreach (var id in Modifiers)
            byHash[Calrivan.World.Ports.ContentId.Hash(id)] = id;
        return byHash;
    }

    /// Wire hash to id.
    private static readonly Dictionary<uint, string> ByHash = Index();
}
