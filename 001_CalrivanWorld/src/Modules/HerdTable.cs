/*
 * Holds the herd plan built from the defs, plus one scratch record and one starting hand position
 * per cow, indexed by the cow's place in the plan. SetDefs sizes every per-cow array to the plan's
 * count, so it has to run before any lookup. The pet command and the watch system then write Pets,
 * FromX and FromY directly and bump Changes. Write and Read save and load those same per-cow
 * fields in one fixed order.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The herds' table: the plan read from the defs, and each cow's scratch.</summary>
internal sealed class HerdTable : IHerdView
{
    public const int SaveVersion = 1;

    private ZoneData _zone;
    private bool[] _inZone = Array.Empty<bool>();

    public CowPet[] Pets = Array.Empty<CowPet>();
    public int[] FromX = Array.Empty<int>();
    public int[] FromY = Array.Empty<int>();

    public HerdPlan Plan { get; private set; } = new(Array.Empty<HerdDef>());

    public long Changes { get; set; }

    public int Count => Plan.Count;

    ReadOnlySpan<CowPet> IHerdView.Pets => Pets;

    public void SetDefs(DefDb defs)
    {
        Plan = HerdPlan.From(defs);
        Pets = new CowPet[Plan.Count];
        Array.Fill(Pets, CowPet.None);
        FromX = new int[Plan.Count];
        FromY = new int[Plan.Count];
        _inZone = new bool[Plan.Count];
    }

    public CowPet Pet(int cow) => Pets[cow];

    public int BodyRadiusMm(int cow) => Plan.Cow(cow).Def.BodyRadiusMm;

    /// <summary>
    /// Ticks are turned into milliseconds at 20 per tick before the plan is sampled, so tick 50
    /// becomes 1000 ms.
    /// </summary>
    public HPose Pose(int cow, long tick) => Plan.Sample(cow, Pets[cow].PlanClockMs(tick * 20));

    /// <summary>Whether the cow's centre lies in the zone, cached per zone.</summary>
    public bool InZone(int cow, ZoneData zone)
    {
        // The cache is keyed on the zone object's identity, not on its bounds. A different zone
        // object recomputes every cow, comparing the centre's Z against the zone's Y bounds,
        // inclusive at both edges.
        if (!ReferenceEquals(zone, _zone))
        {
            _zone = zone;
            for (var i = 0; i < _inZone.Length; i++)
            {
                var c = Plan.Cow(i).Centre;
                _inZone[i] = c.X >= zone.MinX && c.X <= zone.MaxX && c.Z >= zone.MinY && c.Z <= zone.MaxY;
            }
        }

        return _inZone[cow];
    }

    /// <summary>The cow that hand is scratching at this tick, or -1.</summary>
    public int ScratchedBy(EntityId who, long tick)
    {
        // A scratch ending exactly on this tick no longer counts, and the first matching cow wins.
        for (var cow = 0; cow < Pets.Length; cow++)
            if (Pets[cow].By == who && Pets[cow].UntilTick > tick)
                return cow;
        return -1;
    }

    public void Write(SimWriter w)
    {
        w.WriteInt32(Pets.Length);
        for (var cow = 0; cow < Pets.Length; cow++)
        {
            var pet = Pets[cow];
            w.WriteInt64(pet.HeldTicks);
            w.WriteEntity(pet.By);
            w.WriteInt64(pet.FromTick);
            w.WriteInt64(pet.UntilTick);
            w.WriteInt64(pet.LickTick);
            w.WriteInt32(FromX[cow]);
            w.WriteInt32(FromY[cow]);
        }
    }

    public void Read(ref SimReader r, int version)
    {
        if (version != SaveVersion)
            throw new SimFormatException($"herds save version {version}");
        var count = r.ReadInt32();
        if (count < 0)
            throw new SimFormatException("herds save: count");
        // Rows beyond the current plan are still read and validated so the reader stays aligned,
        // but they are then dropped. Cows past the saved count keep their current values.
        for (var cow = 0; cow < count; cow++)
        {
            var pet = new CowPet(r.ReadInt64(), r.ReadEntity(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64());
            var fromX = r.ReadInt32();
            var fromY = r.ReadInt32();
            if (pet.HeldTicks < 0 || pet.UntilTick < pet.FromTick || (pet.Licks && pet.LickTick < pet.FromTick))
                throw new SimFormatException("herds save: scratch");
            if (cow >= Pets.Length)
                continue;
            Pets[cow] = pet;
            FromX[cow] = fromX;
            FromY[cow] = fromY;
        }

        Changes++;
    }
}
