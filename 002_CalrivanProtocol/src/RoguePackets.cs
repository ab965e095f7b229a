/*
 * Objective flag bits plus fixed-size inline buffers of four lanterns and two pings; [Flags] lets
 * the bits combine, and Complete aliases Done.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

[Flags]
public enum ObjectiveFlags : byte
{
    None = 0,
    Done = 1 << 0,
    UnderPar = 1 << 1,
    Holding = 1 << 2,
    Stalled = 1 << 3,
    PointsKnown = 1 << 4,
    PingPlaced = 1 << 5,
    Complete = Done,
}

[InlineArray(4)]
public struct ObjectiveLanterns { private ObjectiveLantern _lantern; }

[InlineArray(2)]
public struct ObjectivePings { private ObjectivePoint _ping; }
