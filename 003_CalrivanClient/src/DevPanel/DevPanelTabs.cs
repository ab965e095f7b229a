using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Calrivan.Client.DevPanel;

/// <summary>
/// The tabs a build offers. Ids and orders are plain values, so they line up by themselves.
/// </summary>
public static class DevPanelTabs
{
    private static readonly List<Func<IDevPanelTab>> Factories = [];

    /// <summary>
    /// Offer some more tabs.
    /// </summary>
    public static void Register(params Func<IDevPanelTab>[] tabs)
    {
        ArgumentNullException.ThrowIfNull(tabs);
        // Nothing is added from an array holding a null, so a bad call leaves the list as it was.
        lock (Factories)
            foreach (var tab in tabs)
                Factories.Add(tab ?? throw new ArgumentNullException(nameof(tabs)));
    }

    /// <summary>
    /// Asked rather than stored as instances. One that throws is skipped and reported through
    /// <paramref name="factoryFailed" /> - that has to cost one tab, not the whole panel.
    /// </summary>
    public static IReadOnlyList<IDevPanelTab> All(Action<Exception> factoryFailed)
    {
        ArgumentNullException.ThrowIfNull(factoryFailed);

        List<Func<IDevPanelTab>> snapshot;
        // Copied under the lock and run outside it, so a factory that calls Register doesn't
        // change the list mid-loop.
        lock (Factories)
            snapshot = [.. Factories];

        var made = new List<IDevPanelTab>();
        foreach (var make in snapshot)
        {
            try
            {
                made.Add(make());
            }
            catch (Exception e)
            {
                factoryFailed(e);
            }
        }

        // Sorted after creation because Order and Id are only known from the made instances.
        return Ordered(made);
    }

    /// <summary>by <see cref="IDevPanelTab.Order" />, then <see cref="IDevPanelTab.Id" /> - ordinally,
    /// like everything else here - so two tabs at the same order always come out the same way round</summary>
    public static IReadOnlyList<IDevPanelTab> Ordered(IEnumerable<IDevPanelTab> tabs)
        => tabs.OrderBy(tab => tab.Order, Comparer<int>.Default).ThenBy(tab => tab.Id, StringComparer.Ordinal).ToList();
}
