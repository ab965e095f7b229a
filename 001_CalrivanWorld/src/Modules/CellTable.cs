using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The uniform grid of Ports/CellGrid: entity indices per cell, rebuilt at the index point.</summary>
/// <remarks>
/// Membership changes only when a body's cell or kind does. Each cell keeps its members and its players as
/// separate sorted lists, so a query walks only the class it asks.
/// </remarks>
internal sealed class CellTable : ICellView
{
    private readonly int[][] _members = NewLists();
    private readonly int[] _count = new int[1024];
    private readonly int[][] _players = NewLists();
    private readonly int[] _playerCount = new int[1024];
    /// <summary>
    /// Indexed by entity slot; -1 means the slot sits in no cell.
    /// </summary>
    public int[] CellOfIdx = NewUnset(256);
    private bool[] _isPlayer = new bool[256];
    /// <summary>
    /// Slot count at the last rebuild. Scanning the larger of it and the current count clears
    /// bodies from slots that have gone away.
    /// </summary>
    private int _tracked;

    /// <summary>
    /// Last tick a player was within reach of each cell. "Never" lies far in the past: a never-near cell reads as
    /// long empty and is retired the moment it is checked.
    /// </summary>
    public readonly long[] LastPlayerNear = NewNever();
    public readonly bool[] Awake = new bool[1024];
    private readonly int[] _awakeList = new int[1024];
    private readonly int[] _awakeAt = NewUnset(1024);
    public int AwakeCount;
    private long _lastTick = long.MinValue;
    private bool _awakeStale = true;

    /// <summary>
    /// A quarter of long.MinValue, so tick - Never cannot overflow yet still exceeds any window.
    /// </summary>
    private const long Never = long.MinValue / 4;

    private static int[][] NewLists()
    {
        var lists = new int[1024][];
        Array.Fill(lists, Array.Empty<int>());
        return lists;
    }

    private static int[] NewUnset(int n)
    {
        var a = new int[n];
        Array.Fill(a, -1);
        return a;
    }

    private static long[] NewNever()
    {
        var a = new long[1024];
        Array.Fill(a, Never);
        return a;
    }

    public bool IsAwake(int cell) => Awake[cell];
    public int AwakeCellCount => AwakeCount;

    public ReadOnlySpan<int> Members(int cell) => _members[cell].AsSpan(0, _count[cell]);
    public ReadOnlySpan<int> Players(int cell) => _players[cell].AsSpan(0, _playerCount[cell]);

    public int CellOfIndex(int index) => index < CellOfIdx.Length ? CellOfIdx[index] : -1;

    /// <summary>
    /// Re-bucket the bodies whose cell or kind changed, mark the cells near players, then retire the cells no player
    /// has been near within the window.
    /// </summary>
    public void Rebuild(IBodyView bodies, long tick, bool mark)
    {
        var capacity = bodies.SlotCount;
        if (CellOfIdx.Length < capacity)
        {
            var grown = EntityColumns.GrownCapacity(CellOfIdx.Length, capacity);
            var old = CellOfIdx.Length;
            Array.Resize(ref CellOfIdx, grown);
            // New slots must read as unset, not as cell 0.
            Array.Fill(CellOfIdx, -1, old, grown - old);
            Array.Resize(ref _isPlayer, grown);
        }
        var gen = bodies.Generation;
        var xs = bodies.X;
        var ys = bodies.Y;
        var kinds = bodies.Kind;
        var scan = capacity > _tracked ? capacity : _tracked;
        for (var i = 0; i < scan; i++)
        {
            var cell = -1;
            var player = false;
            // Generation 0 marks an empty slot, which belongs to no cell.
            if (i < capacity && gen[i] != 0)
            {
                cell = WorldUnits.CellOf(xs[i], ys[i]);
                player = kinds[i] == BodyKind.Player;
            }

            var was = CellOfIdx[i];
            if (cell == was && player == _isPlayer[i])
            {
                continue;
            }
            if (was >= 0)
            {
                Remove(_members[was], ref _count[was], i);
                // Uses the old player flag, before it is overwritten below.
                if (_isPlayer[i]) Remove(_players[was], ref _playerCount[was], i);
            }
            if (cell >= 0)
            {
                Insert(ref _members[cell], ref _count[cell], i);
                if (player) Insert(ref _players[cell], ref _playerCount[cell], i);
            }
            CellOfIdx[i] = cell;
            _isPlayer[i] = player;
        }
        _tracked = capacity;

        // After a load, or when the tick has not advanced, incremental waking is skipped and the
        // whole awake set is recomputed instead. Marking still stamps the cells.
        var exempt = _awakeStale || tick <= _lastTick;
        if (mark)
        {
            Span<int> near = stackalloc int[9];
            var players = bodies.PlayerIndices;
            for (var p = 0; p < players.Length; p++)
            {
                var cell = CellOfIdx[players[p]];
                if (cell < 0) continue;
                var count = CellGrid.Neighbourhood(cell, near);
                for (var k = 0; k < count; k++)
                {
                    var c = near[k];
                    LastPlayerNear[c] = tick;
                    if (!exempt && !Awake[c]) Wake(c);
                }
            }
        }
        if (exempt) RecomputeAwake(tick);
        else
        {
            // Walks backward because Sleep moves the last entry into the freed position, which
            // this loop has already visited.
            for (var k = AwakeCount - 1; k >= 0; k--)
            {
                var c = _awakeList[k];
                // A cell stays awake while tick - last near <= 250; near at 1000, it sleeps at
                // 1251.
                if (tick - LastPlayerNear[c] > 250) Sleep(c);
            }
        }
        _lastTick = tick;
    }

    private void RecomputeAwake(long tick)
    {
        // Clears only the positions of the old live list, so no stale index survives.
        for (var k = 0; k < AwakeCount; k++) _awakeAt[_awakeList[k]] = -1;
        AwakeCount = 0;
        // Ascending walk, so the rebuilt list order depends only on LastPlayerNear.
        for (var c = 0; c < 1024; c++)
        {
            Awake[c] = false;
            if (tick - LastPlayerNear[c] <= 250) Wake(c);
        }
        _awakeStale = false;
    }

    /// <summary>Append onto the live list; iteration order is not ascending but is fixed and identical live and after a reload.</summary>
    private void Wake(int c)
    {
        Awake[c] = true;
        _awakeAt[c] = AwakeCount;
        _awakeList[AwakeCount++] = c;
    }

    /// <summary>Swap-remove from the live list.</summary>
    private void Sleep(int c)
    {
        Awake[c] = false;
        var at = _awakeAt[c];
        var last = _awakeList[--AwakeCount];
        _awakeList[at] = last;
        _awakeAt[last] = at;
        _awakeAt[c] = -1;
    }

    /// <summary>Keep each list sorted ascending, so a tie between two monsters resolves by index, never by whichever slot a swap removal left it in.</summary>
    private static void Insert(ref int[] list, ref int count, int index)
    {
        // Empty lists share one zero-length array, so the first insert allocates four slots.
        if (count == list.Length) Array.Resize(ref list, list.Length == 0 ? 4 : list.Length * 2);
        var i = count;
        while (i > 0 && list[i - 1] > index)
        {
            list[i] = list[i - 1];
            i--;
        }
        list[i] = index;
        count++;
    }

    private static void Remove(int[] list, ref int count, int index)
    {
        // The index must be present. The search relies on the ascending order that Insert keeps.
        var at = Array.BinarySearch(list, 0, count, index);
        Array.Copy(list, at + 1, list, at, count - at - 1);
        count--;
    }

    public void Write(SimWriter w)
    {
        // Only the near ticks are saved; membership is rebuilt from the bodies.
        for (var c = 0; c < 1024; c++) w.WriteInt64(LastPlayerNear[c]);
    }

    public void Read(ref SimReader r)
    {
        for (var c = 0; c < 1024; c++) LastPlayerNear[c] = r.ReadInt64();
        // the awake set is not saved: recompute it on the next rebuild
        _awakeStale = true;
    }
}
