using System;
using Calrivan.Protocol;

namespace Calrivan.ClientCore;

/// <summary>
/// Where an <see cref="IntentRejectPacket"/> lands, keyed by the intent it names: one handler per intent type.
/// </summary>
public sealed class IntentRejectRouter
{
    /// <summary>
    /// One slot per intent value; a value of 256 or more would fall outside the table.
    /// </summary>
    private readonly IntentRejectHandler?[] _handlers = new IntentRejectHandler?[256];

    public IntentRejectRouter()
    {
    }

    public void On(PacketType intent, IntentRejectHandler handler)
    {
        ref IntentRejectHandler? slot = ref _handlers[(int)intent];
        // A second registration throws instead of silently replacing the first handler.
        if (slot is not null) throw new InvalidOperationException($"intent {intent} already has a reject handler");
        slot = handler;
    }

    public bool Handles(PacketType intent) => _handlers[(int)intent] is not null;

    public void Route(in IntentRejectPacket p)
    {
        // A reject for an intent with no handler is dropped.
        _handlers[(int)p.Intent]?.Invoke(in p);
    }
}
