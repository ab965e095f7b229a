using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Descent.Model;

using Calrivan.Protocol;
using Calrivan.World.Ports;

/// <summary>One card in the stair picker, with its markup already worked out.</summary>
public sealed record StairCardView(
    int Index, int X, int Y, int Depth,
    ObjectiveKind Kind, RouteKind Route, string RouteId,
    int Embers, int Votes,
    bool Unmodified, bool Chosen, bool Own, bool LeaderHere,
    IReadOnlyList<StairVoterView> Voters);
