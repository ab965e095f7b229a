/*
 * Immutable records hold each objective kind's tuning, plus the settings for creep waves whose
 * size grows in steps up to a cap; DescentObjectives gathers them and looks up par ticks by kind.
 */
using Calrivan.World.Ports;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Protocol;

internal sealed record HoldDef(int ParTicks, int RadiusMm, int StallTicks, int GapTicks, IReadOnlyList<ObjectivePack> Waves);

internal sealed record LightDef(int ParTicks, int Lanterns, int ChannelTicks, IReadOnlyList<ObjectivePack> Guards);

internal sealed record HuntDef(int ParTicks, IReadOnlyList<ObjectivePack> Quarry);

internal sealed record CreepDef(int AfterTicks, int EveryTicks, int First, int GrowEvery, int Max, IReadOnlyList<string> Species)
{
    /// <summary>
    /// Integer division makes the size grow by one every GrowEvery waves, capped at Max: with
    /// First=2, GrowEvery=3 and Max=5, wave 7 gives 2+2=4. A GrowEvery of zero throws
    /// DivideByZeroException.
    /// </summary>
    public int Count(int wave) => Math.Min(First + (wave / GrowEvery), Max);
}

internal sealed record DescentObjectives(
    IReadOnlyList<ObjectiveKind> Kinds,
    ClearDef                     Clear,
    HoldDef                      Hold,
    LightDef                     Light,
    HuntDef                      Hunt,
    int                          BossParTicks,
    CreepDef                     Creep,
    int                          LeashMm)
{
    /// <summary>
    /// Any kind other than the four listed, including an undefined enum value, falls through to
    /// BossParTicks.
    /// </summary>
    public int ParTicks(ObjectiveKind kind) => kind switch
    {
        ObjectiveKind.Clear => Clear.ParTicks,
        ObjectiveKind.Hold  => Hold.ParTicks,
        ObjectiveKind.Light => Light.ParTicks,
        ObjectiveKind.Hunt  => Hunt.ParTicks,
        _                   => BossParTicks,
    };
}
