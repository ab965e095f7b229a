/*
 * Maps route hashes from packets back to modifier ids and builds localization keys for routes and
 * route kinds. The lookup table is built once by hashing each Modifiers id with ContentId.Hash.
 */
using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Descent.Model;

/// <summary>
/// Replay-safe view of the route ladder. Packets carry stable hashes, not menu
/// labels; localization and animation are client meaning layered on that facts.
/// </summary>
public static class RouteCatalog
{
    public const string UnknownKey = "descent.route.unknown";
    public static readonly IReadOnlyList<(string Id, RouteKind Kind)> Modifiers =
    [
        ("spore_bloom", RouteKind.Modified), ("stalked", RouteKind.Modified),
        ("restless", RouteKind.Modified), ("spark", RouteKind.Convenience),
        ("stew", RouteKind.Convenience), ("free_reroll", RouteKind.Convenience),
    ];

    /// <summary>
    /// Must stay below Modifiers: static initializers run in textual order, so Index would see a
    /// null list if this moved above it.
    /// </summary>
    static readonly Dictionary<uint, string> ByHash = Index();

    /// <summary>
    /// A zero hash and any hash outside the table both yield null.
    /// </summary>
    public static string? Id(uint hash) =>
        hash != 0 && ByHash.TryGetValue(hash, out string? id) ? id : null;

    public static string NameKey(string id) => $"descent.route.{id}.name";
    public static string NoteKey(string id) => $"descent.route.{id}.note";
    /// <summary>
    /// For example, RouteKind.Convenience gives "descent.vote.route.convenience".
    /// </summary>
    public static string KindKey(RouteKind kind) => "descent.vote.route." + kind.ToString().ToLowerInvariant();

    static Dictionary<uint, string> Index()
    {
        Dictionary<uint, string> result = [];
        foreach ((string id, _) in Modifiers)
        {
            result[ContentId.Hash(id)] = id;
        }
        return result;
    }
}
