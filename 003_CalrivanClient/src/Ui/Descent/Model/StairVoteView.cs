using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Descent.Model;

// State of the stair-voting panel. Pure data: the widget renders it and
// the headless smoke dumps it, so both read the same snapshot.
public sealed record StairVoteView(
    StairPhase Phase, int RisePercent, int PullSeconds,
    int OwnStair, int Chosen, string TieKey, string TieName,
    int Idle, int RadiusMm, IReadOnlyList<StairCardView> Stairs,
    int RiseTicks);
