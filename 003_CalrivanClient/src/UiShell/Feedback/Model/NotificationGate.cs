using System;
using System.Collections.Generic;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// Debounce for adding notifications: a notification re-raised for the same
/// id inside its cool-down is ignored. The clock is injected so tests run in
/// virtual time — the default cool-down is five minutes.
/// </summary>
public sealed class NotificationGate : INotificationGate
{
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(5);

    private readonly Action<Notification> _add;
    private readonly Dictionary<string, TimeSpan> _lastUsed = new(StringComparer.Ordinal);

    public NotificationGate(Action<Notification> add, Func<TimeSpan> clock)
    {
        _add = add ?? throw new ArgumentNullException(nameof(add));
        Clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public TimeSpan DefaultCooldown => Cooldown;

    public Func<TimeSpan> Clock { get; set; }

    public bool TryAdd(string id, Func<Notification> factory, TimeSpan? cooldown = null)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(factory);

        var now = Clock();
        if (IsCoolingDown(id, now, cooldown ?? DefaultCooldown))
            return false;

        // The time is stored only when a notification is added, so suppressed calls never extend
        // the cool-down. It is stored before the factory runs, so a throwing factory still marks
        // the id as used.
        _lastUsed[id] = now;
        _add(factory());
        return true;
    }

    private bool IsCoolingDown(string id, TimeSpan now, TimeSpan cooldown)
        => _lastUsed.TryGetValue(id, out var last) && now - last < cooldown;
}
