/*
 * Keeps per-actor durability rows in one entity table, answers kit queries from them, and saves
 * and loads each row as fixed-width integers. Write and Read must list the twelve fields in the
 * same order and widths, or every later field shifts. Loading checks each row's ranges and empties
 * the event journal.
 */
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The module half behind <see cref="IDurabilityView"/>: the wear and
/// repair-kit figures per actor, kept once in an <see cref="EntityTable{T}"/>,
/// and the typed queries the rules go through.
/// </summary>
/// <remarks>
/// Save version 2; v1 reads no more.
/// </remarks>
internal sealed class DurabilityTable : IDurabilityView
{
    public const int SaveVersion = 2;
    public readonly EntityTable<DurabilityRow> Rows = new("durability");
    public readonly List<SimEvent> Journal = new();

    public int KitsUsed(EntityId e) => Rows.GetOr(e).Kits;

    public void Write(SimWriter w) => Rows.Write(
        w, static (SimWriter w2, in DurabilityRow row) =>
        {
            // Ten Int32 counts come first, then the two timestamps as Int64, and Read below takes
            // them back in exactly this order.
            w2.WriteInt32(row.Kits); w2.WriteInt32(row.Pending);
            w2.WriteInt32(row.PendingMain); w2.WriteInt32(row.PendingRanged);
            w2.WriteInt32(row.PendingOff); w2.WriteInt32(row.PendingArmour);
            w2.WriteInt32(row.Strikes); w2.WriteInt32(row.Shots);
            w2.WriteInt32(row.Taken); w2.WriteInt32(row.Guards);
            w2.WriteInt64(row.StruckAt); w2.WriteInt64(row.ShotAt);
        });

    public void Read(ref SimReader r, int version)
    {
        Rows.Read(ref r, version, SaveVersion, SaveVersion,
            static (ref SimReader r2, int _) =>
            {
                DurabilityRow d = new()
                {
                    Kits = r2.ReadInt32(), Pending = r2.ReadInt32(),
                    PendingMain = r2.ReadInt32(), PendingRanged = r2.ReadInt32(),
                    PendingOff = r2.ReadInt32(), PendingArmour = r2.ReadInt32(),
                    Strikes = r2.ReadInt32(), Shots = r2.ReadInt32(),
                    Taken = r2.ReadInt32(), Guards = r2.ReadInt32(),
                    StruckAt = r2.ReadInt64(), ShotAt = r2.ReadInt64(),
                };
                // OR-ing the four pending counts is negative if any one of them is, because the
                // sign bit survives OR (3 | -1 is -1), so one check covers all four. The caps are
                // kits 0 to 2, strikes and shots 0 to 9, taken and guards 0 to 4.
                bool inRange = d.Kits is >= 0 and <= 2
                    && d.Pending >= 0
                    && (d.PendingMain | d.PendingRanged | d.PendingOff
                        | d.PendingArmour) >= 0
                    && d.Strikes is >= 0 and < 10
                    && d.Shots is >= 0 and < 10
                    && d.Taken is >= 0 and < 5
                    && d.Guards is >= 0 and < 5;
                // A single out-of-range row fails the whole load instead of being clamped.
                if (!inRange) throw new SimFormatException(
                    "durability save: a row out of range");
                return d;
            });
        // Write never saves the journal, so it is emptied here to drop events left from the state
        // before this load.
        Journal.Clear();
    }
}
