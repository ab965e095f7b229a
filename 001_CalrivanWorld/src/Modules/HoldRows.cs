using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>Player standings per monster. A row is eight slots and a count; each slot holds a player, a value and a last tick.</summary>
internal sealed class HoldRows
{
    public const int Width = 8;
    public const int Max = 1_000_000_000;
    /// <summary>
    /// Slot k of row r lives at r * Width + k, so these arrays always hold Width entries for every
    /// row that Count can address.
    /// </summary>
    public EntityId[] Player = new EntityId[32];
    public int[] Value = new int[32];
    public long[] Last = new long[32];
    public int[] Count = new int[4];
    public int[] Monster = new int[4];
    public int Rows;

    public int NewRow(int monster)
    {
        if (Rows == Count.Length)
        {
            // Rows double, and the slot arrays grow with them, so r * Width stays in range; 4 rows
            // of 32 slots become 8 rows of 64.
            Array.Resize(ref Count, Rows * 2);
            Array.Resize(ref Monster, Rows * 2);
            Array.Resize(ref Player, Rows * 2 * Width);
            Array.Resize(ref Value, Rows * 2 * Width);
            Array.Resize(ref Last, Rows * 2 * Width);
        }
        Count[Rows] = 0;
        Monster[Rows] = monster;
        return Rows++;
    }

    /// <summary>
    /// Keeps the arrays; NewRow zeroes each count as rows are handed out again.
    /// </summary>
    public void Reset() => Rows = 0;

    public void Clear(int row) => Count[row] = 0;

    public int Find(int row, EntityId player)
    {
        var at = row * Width;
        for (var k = 0; k < Count[row]; k++)
        {
            if (Player[at + k] == player) return at + k;
        }
        return -1;
    }

    /// <summary>Add a standing, or widen one. A full row drops its smallest standing if the new amount beats it.</summary>
    public void Add(int row, EntityId player, int amount, long tick, bool guarded)
    {
        var hit = Find(row, player);
        if (hit >= 0)
        {
            // Summed in long so a large amount cannot wrap int; 900,000,000 plus 200,000,000
            // clamps to Max.
            var grown = (long)Value[hit] + amount;
            Value[hit] = grown > Max ? Max : (int)grown;
            // An existing standing moves its tick only when guarded; a new standing always takes
            // the tick.
            if (guarded) Last[hit] = tick;
            return;
        }
        var at = row * Width;
        var count = Count[row];
        if (count == Width)
        {
            var weakest = at;
            for (var k = at + 1; k < at + count; k++)
            {
                // With "<=", the last of equal lowest values is dropped, which is the
                // highest-ordered player among them.
                if (Value[k] <= Value[weakest]) weakest = k;
            }
            // The new amount must strictly beat the weakest; a tie keeps the seated player.
            if (Value[weakest] >= amount) return;      // the whole row stands above it
            RemoveAt(row, weakest);
            count--;
        }
        // keep the live slots ordered by player
        var free = at + count;
        // Insertion step: slots shift right until the player's ordered place is found. Count is
        // below Width here, so at + count is still inside the row.
        while (free > at && Before(player, Player[free - 1]))
        {
            Player[free] = Player[free - 1];
            Value[free] = Value[free - 1];
            Last[free] = Last[free - 1];
            free--;
        }
        Player[free] = player;
        Value[free] = amount > Max ? Max : amount;
        Last[free] = tick;
        Count[row] = count + 1;
    }

    public void RemoveAt(int row, int slot)
    {
        // Shifting left keeps the remaining slots in player order.
        var last = row * Width + Count[row] - 1;
        for (var k = slot; k < last; k++)
        {
            Player[k] = Player[k + 1];
            Value[k] = Value[k + 1];
            Last[k] = Last[k + 1];
        }
        Count[row]--;
    }

    /// <summary>The standing at the top of a row. Ties answer the first seated.</summary>
    public int Top(int row)
    {
        var at = row * Width;
        var top = -1;
        for (var k = at; k < at + Count[row]; k++)
        {
            // Strict ">" keeps the lowest slot on a tie. An empty row answers -1.
            if (top < 0 || Value[k] > Value[top]) top = k;
        }
        return top;
    }

    /// <summary>Orders by index, then by generation.</summary>
    private static bool Before(EntityId a, EntityId b)
        => a.Index != b.Index ? a.Index < b.Index : a.Generation < b.Generation;

    public void Write(SimWriter w, int row)
    {
        var at = row * Width;
        // A count never exceeds Width, so it fits in a byte.
        w.WriteByte((byte)Count[row]);
        for (var k = at; k < at + Count[row]; k++)
        {
            w.WriteEntity(Player[k]);
            w.WriteInt32(Value[k]);
            w.WriteInt64(Last[k]);
        }
    }

    public void Read(ref SimReader r, int row)
    {
        var n = r.ReadByte();
        // Checked before any slot is written, so a bad count cannot spill into the next row.
        if (n > Width) throw new InvalidOperationException($"monsters save: a hold row longer than {Width}");
        var at = row * Width;
        for (var k = at; k < at + n; k++)
        {
            Player[k] = r.ReadEntity();
            Value[k] = r.ReadInt32();
            Last[k] = r.ReadInt64();
            // a row is ordered: strict order is uniqueness
            if (Value[k] < 0 || Value[k] > Max || (k > at && !Before(Player[k - 1], Player[k])))
                throw new InvalidOperationException("monsters save: a hold row out of order or out of range");
        }
        Count[row] = n;
    }
}
