namespace Calrivan.Client.Net;

using System;
using Calrivan.ClientCore;

/// <summary>
/// The session state, client, statistics, clock and frame events a simulation driver sees.
/// </summary>
public interface INetSimHost
{
    NetSessionState State { get; }
    GameClient Client { get; }
    NetStats Stats { get; }
    long NowMs { get; }
    /// <summary>
    /// StateChanged passes a session state, the same type State returns.
    /// </summary>
    event Action<NetSessionState> StateChanged;
    event Action<double> FrameStarting;
    event Action<double> FrameUpdated;
}
