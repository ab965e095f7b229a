using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>The rebinding screen's state: the rows, the action listening for a new binding, and a pending swap.</summary>
public interface IRebindSession
{
    public IReadOnlyList<RebindRow> Rows { get; }

    /// <summary>The action waiting for its new binding.</summary>
    public string Listening { get; }

    public void StartListening(string actionId);

    public void CancelListening();

    /// <summary>
    /// When another action already holds the offered binding, the clash waits in Pending until
    /// ConfirmSwap or KeepOld.
    /// </summary>
    public bool OfferBinding(InputBinding binding);

    /// <summary>
    /// Takes a raw Godot InputEvent, so the listening screen can forward what it receives.
    /// </summary>
    public bool OfferEvent(InputEvent inputEvent);

    public void Reset(string actionId);

    public void Clear(string actionId);

    /// <summary>A binding that another action already holds, waiting for the player to confirm or keep the old one.</summary>
    public PendingSwap Pending { get; }

    public void ConfirmSwap();

    public void KeepOld();

    public event Action RowsChanged;
}
