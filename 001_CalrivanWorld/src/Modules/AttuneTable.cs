/*
 * Keeps at most one timed element per player and answers which element is live for a player at a
 * given tick. Rows is a packed array, and only its first Count entries are in use. Set prunes
 * expired and replaced rows as it writes, so Element only has to scan Count rows. Write and Read
 * mirror each other field for field.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The element a cast row landed as, until the tick it stops counting.
/// </summary>
internal sealed class AttuneTable
{
    public (EntityId Player, DamageType Element, long Until)[] Rows = new (EntityId, DamageType, long)[4];
    public int Count;

    public void Set(EntityId player, DamageType element, long until, long tick)
    {
        // Compacts in place, keeping rows still live at tick and not owned by this player. A row
        // whose Until equals tick counts as expired and is dropped here.
        var keep = 0;
        for (var i = 0; i < Count; i++)
            if (Rows[i].Until > tick && Rows[i].Player != player) Rows[keep++] = Rows[i];
        Count = keep;
        // Grows only when pruning freed nothing. For example, four live rows for other players in
        // a length-4 array double it to eight before the new row goes in.
        if (Count == Rows.Length) Array.Resize(ref Rows, Rows.Length * 2);
        Rows[Count++] = (player, element, until);
    }

    /// <summary><paramref name="otherwise"/> when nothing is held.</summary>
    public DamageType Element(EntityId player, long tick, DamageType otherwise)
    {
        // Returns the first live match, and Set leaves at most one row per player.
        for (var i = 0; i < Count; i++)
            if (Rows[i].Player == player && Rows[i].Until > tick) return Rows[i].Element;
        return otherwise;
    }

    public void Write(SimWriter w)
    {
        w.WriteInt32(Count);
        for (var i = 0; i < Count; i++)
        {
            w.WriteEntity(Rows[i].Player);
            w.WriteByte((byte)Rows[i].Element);
            w.WriteInt64(Rows[i].Until);
        }
    }

    public void Read(ref SimReader r)
    {
        Count = 0;
        var n = r.ReadInt32();
        if (n < 0) throw new SimFormatException("combat save: negative attunement count");
        for (var i = 0; i < n; i++)
        {
            if (Count == Rows.Length) Array.Resize(ref Rows, Rows.Length * 2);
            Rows[Count++] = (
                r.ReadEntity(),
                (DamageType)r.ReadByte(),
                r.ReadInt64());
        }
    }
}
