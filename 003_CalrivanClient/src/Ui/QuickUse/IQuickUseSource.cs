using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.QuickUse;

/// <summary>
/// The quick-use ring's source of truth. Entries are <b>identities, not snapshots</b>: they are re-resolved
/// against the bag every read, so an item that runs out shows its empty state and comes back when it does.
/// </summary>
public interface IQuickUseSource
{
    /// <summary>
    /// The unnamed outer ring.
    /// </summary>
    public const string RootRing = "";

    /// <summary>
    /// A ring's entries in fixed order, empties included, so the ring does not rotate when a slot fills.
    /// </summary>
    public IReadOnlyList<QuickUseEntry> Ring(string ringId);

    /// <summary>
    /// Entries resolve against the bag on every read, so fetch again instead of keeping one.
    /// </summary>
    public QuickUseEntry Entry(string id);

    /// <returns>False for an unknown id or an empty item.</returns>
    public bool Use(string id);

    /// <summary>
    /// Nullable event: invoke it with ?. since it may have no listeners.
    /// </summary>
    public event Action? Changed;
}
