/*
 * HazardTable holds up to 64 hazards at the front of a fixed array, in creation order with ids
 * rising from NextId. Add appends a row with clamped values or counts a refusal when full, and
 * Remove compacts in place so survivors keep their order. Write and Read carry the id counter, the
 * refusal count and the live rows, and Read rejects rows whose ids are not strictly ascending and
 * below NextId.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The live hazards: fixed-capacity rows, ids by creation, death
/// by ordered compaction.
/// </summary>
internal sealed class HazardTable : IHazardView
{
    public const int SaveVersion = 1;

    /// <summary>The id counter's floor: ids from 1.</summary>
    public int NextId = 1;

    public readonly HazardState[] Rows = new HazardState[64];
    public int Count;
    /// <summary>
    /// Counts every Add turned away by a full table; it is saved with the rows.
    /// </summary>
    public int RefusedCount;

    public ReadOnlySpan<HazardState> Live => Rows.AsSpan(0, Count);
    public int Refused => RefusedCount;

    /// <summary>
    /// Add a hazard, clamping its values; false for a full ledger
    /// (counted in Refused).
    /// </summary>
    public bool Add(EntityId owner, in SpawnHazardMessage m, long tick)
    {
        if (Count >= Rows.Length)
        {
            RefusedCount++;
            return false;
        }
        // A lifetime of 0 means permanent (EndTick 0); at tick 500, 300 gives EndTick 800, and
        // 40000 is cut to 30000.
        var life = IntMath.Clamp(m.LifetimeTicks, 0, 30000);
        Rows[Count++] = new HazardState
        {
            Id = NextId++,
            Kind = m.Kind,
            X = IntMath.Clamp(m.X, 0, 2047999),
            Y = IntMath.Clamp(m.Y, 0, 2047999),
            RadiusMm = IntMath.Clamp(m.RadiusMm, 100, 20000),
            SpawnTick = tick,
            EndTick = life == 0 ? 0 : tick + life,
            ArmTicks = IntMath.Clamp(m.ArmTicks, 0, 30000),
            PeriodTicks = IntMath.Clamp(m.PeriodTicks, 5, 30000),
            Damage = IntMath.Max(0, m.Damage),
            Cause = m.Cause,
            Owner = owner,
        };
        return true;
    }

    public void Remove(EntityId owner, long next)
    {
        var write = 0;
        for (var i = 0; i < Count; i++)
        {
            ref var h = ref Rows[i];
            // With no owner, hazards whose end is at or before the next tick are removed; with an
            // owner, every hazard that owner placed is removed.
            var dies = owner.IsNone
                ? h.EndTick != 0 && h.EndTick <= next   // timed out, never the permanent
                : h.Owner == owner;
            if (!dies)
                Rows[write++] = Rows[i];
        }
        // The tail past the new Count is cleared so removed rows do not linger in the array.
        Array.Clear(Rows, write, Count - write);
        Count = write;
    }

    public void Write(SimWriter w)
    {
        w.WriteInt32(NextId);
        w.WriteInt32(RefusedCount);
        w.WriteInt32(Count);
        for (var i = 0; i < Count; i++)
        {
            ref var h = ref Rows[i];
            w.WriteInt32(h.Id);
            w.WriteByte((byte)h.Kind);
            w.WriteInt32(h.X);
            w.WriteInt32(h.Y);
            w.WriteInt32(h.RadiusMm);
            w.WriteInt64(h.SpawnTick);
            w.WriteInt64(h.EndTick);
            w.WriteInt32(h.ArmTicks);
            w.WriteInt32(h.PeriodTicks);
            w.WriteInt32(h.Damage);
            w.WriteByte((byte)h.Cause);
            w.WriteEntity(h.Owner);
        }
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("hazards", version, SaveVersion, SaveVersion);
        NextId = r.ReadInt32();
        RefusedCount = r.ReadInt32();
        var count = r.ReadInt32();
        // A count above 64 could not fit the fixed rows, and NextId below 1 breaks the id floor.
        if (count < 0 || count > Rows.Length || NextId < 1)
            throw new SimFormatException("hazards save: bad count");
        Array.Clear(Rows);
        Count = 0;
        for (var i = 0; i < count; i++)
        {
            var h = new HazardState
            {
                Id = r.ReadInt32(),
                Kind = (HazardKind)r.ReadByte(),
                X = r.ReadInt32(),
                Y = r.ReadInt32(),
                RadiusMm = r.ReadInt32(),
                SpawnTick = r.ReadInt64(),
                EndTick = r.ReadInt64(),
                ArmTicks = r.ReadInt32(),
                PeriodTicks = r.ReadInt32(),
                Damage = r.ReadInt32(),
                Cause = (AttackId)r.ReadByte(),
                Owner = r.ReadEntity(),
            };
            // Each id must be positive, below NextId and greater than the one before, matching how
            // Add issues ids and Remove keeps order.
            if (h.Id <= 0 || h.Id >= NextId || i > 0 && Rows[i - 1].Id >= h.Id)
                throw new SimFormatException("hazards save: ids out of order");
            // Add's own clamps held at the save site: a torn row is a
            // format error.
            if (h.PeriodTicks < 5 || h.RadiusMm <= 0)
                throw new SimFormatException("hazards save: bad hazard");
            Rows[Count++] = h;
        }
    }
}
