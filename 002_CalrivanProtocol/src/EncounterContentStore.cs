/*
 * Holds encounter clear data: a par tick count, a target count, and packs of slot-count groups.
 */
using System.Collections.Generic;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

internal sealed record ObjectivePack(IReadOnlyList<(string Slot, int Count)> Groups);
internal sealed record ClearDef(int ParTicks, int Targets, IReadOnlyList<ObjectivePack> Packs);
