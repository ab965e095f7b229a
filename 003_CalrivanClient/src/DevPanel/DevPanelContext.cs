using System;
using System.Collections.Generic;

namespace Calrivan.Client.DevPanel;

/// <summary>
/// What a tab gets to work with: whatever the rest of the client is offering in.
///
/// Services are handed over by type, so nothing here needs to know any of the client's own concepts.
/// </summary>
public sealed class DevPanelContext
{
    private readonly Dictionary<Type, object> _services = new();

    public DevPanelContext With<T>(T service) where T : class
    {
        // A second service of the same type replaces the first; returning this lets calls chain.
        _services[typeof(T)] = service;
        return this;
    }

    /// <summary>
    /// Found only by the exact type given to With, not by a base type or interface.
    /// </summary>
    public T? Get<T>() where T : class
        => _services.TryGetValue(typeof(T), out var service) ? (T)service : null;
}
