using System;
using System.Runtime.CompilerServices;
using Calrivan.World;

namespace Calrivan.Protocol;

public enum RunShopOp : byte
{
    Buy = 0,
    Reroll = 1,
    ChipIn = 2,
    Save = 3,
    /// <summary>
    /// Last shares Save's value; move it when adding an op.
    /// </summary>
    Last = 3,
}

/// <summary>Which candle a route came out on.</summary>
public enum RouteKind : byte
{
    None = 0,
    Warning = 1,
    Boon = 2,
    Unknown = 3,
    Ruined = 4,
    Choice = 5,
    Modified = 6,
    Convenience = 7,
    Combat = 8,
}

[InlineArray(8)]
public struct RunLevelPieces { private RunLevelPiece _piece; }

/// <summary>Where a run stands with the party.</summary>
public enum RunLife : byte
{
    /// <summary>Up and about.</summary>
    Standing = 0,
    /// <summary>Knocked down; the party gets up at zero.</summary>
    Down = 1,
    /// <summary>Brought back; one more fall ends the run.</summary>
    SecondWind = 2,
    /// <summary>Done, but still wandering — the kit back, out of the fight.</summary>
    Wisp = 3,
    SecondWindReady = 4,
    Seconded = 5,
    Restored = 6,
    Bleeding = Down,
    Dead = Wisp,
    Returned = Wisp,
}

/// <summary>
/// Max sets the array length, so code bounded by Max matches the four inline slots.
/// </summary>
[InlineArray(Max)]
public struct RunWisps { public const int Max = 4; private uint _entity; }

[Flags]
public enum RunStairsFlags : byte
{
    None = 0,
    /// <summary>They're up; read ChosenDepth.</summary>
    Risen = 1 << 0,
    /// <summary>An open vote.</summary>
    Voting = 1 << 1,
    /// <summary>The keep they're keeping.</summary>
    Chosen = 1 << 2,
    /// <summary>You opened it, or took it over.</summary>
    Leader = 1 << 3,
    Tied = 1 << 4,
}

/// <summary>The modifier slots on the wire.</summary>
[InlineArray(6)]
public struct RunModifiers { private uint _slot; }

[InlineArray(2)]
public struct RunStairPair { private RunStair _stair; }

/// <summary>
/// Eight voter slots stored inline, a fixed size with no heap array.
/// </summary>
[InlineArray(8)]
public struct RunStairVoters { private RunStairVoter _voter; }

[InlineArray(2)]
public struct RunPots
{
    private RunPot _pot;
}

/// <summary>The cards on offer.</summary>
[InlineArray(3)]
public struct RunOffers
{
    private RunOffer _offer;
}
