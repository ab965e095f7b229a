using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class DungeonTable
{
    public bool BossDefeated => false;
    public bool PacksClear(byte floor) => false;
    public bool PointHeld(int point) => false;
    public bool RootsGrowing(int door) => false;
    public int VisibleRooms(int room, Span<int> dest) => 0;
}
