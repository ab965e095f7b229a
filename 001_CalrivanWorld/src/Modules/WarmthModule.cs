using System;
using System.Collections.Generic;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>
/// Module "warmth" — the campfire heals. A living, wounded player standing near a fire regains life,
/// as long as they are neither fighting nor hunted.
/// </summary>
internal sealed class WarmthModule : IModule
{
    public const string Id = "warmth";

    public ModuleManifest Manifest { get; } = new(
        Id,
        1,
        new[] { BodiesModule.Id, CombatModule.Id, MonstersModule.Id, RunesModule.Id, ZoneModule.Id });

    /// <summary>
    /// This stays empty until Build fills it. It must stay sorted for the BinarySearch in NearFire.
    /// </summary>
    private uint[] _fireKinds = Array.Empty<uint>();

    public void Build(IModuleBuilder b)
    {
        b.DefType<FireDef>("fire", FireDef.Parse);

        // Kind ids only, sorted so a station's kind can be looked up by binary search.
        IReadOnlyList<FireDef> fires = b.Defs.All<FireDef>(Id);
        _fireKinds = new uint[fires.Count];
        for (int i = 0; i < fires.Count; i++)
        {
            _fireKinds[i] = fires[i].Hash;
        }
        // Array.BinarySearch gives meaningful results only on a sorted array.
        Array.Sort(_fireKinds);

        b.System("warm", Phase.Step, Warm)
            .Reads<IBodyView>().Reads<IHealthView>().Reads<IRuneView>()
            .Reads<IZoneView>().Reads<IBrainView>()
            .After("bodies/integrate").After("runes/mend");
    }

    private void Warm(SystemContext ctx)
    {
        long tick = ctx.Tick;
        // Warmth runs on every tenth tick (0, 10, 20, …) and does nothing on the others.
        if (tick % 10 != 0)
        {
            return;
        }
        IBodyView b = ctx.Read<IBodyView>();
        IHealthView h = ctx.Read<IHealthView>();
        IRuneView runes = ctx.Read<IRuneView>();
        ZoneData zone = ctx.Read<IZoneView>().Zone;
        IBrainView brain = ctx.Read<IBrainView>();
        ReadOnlySpan<BodyKind> kind = b.Kind;
        ReadOnlySpan<int> hp = h.Hp;
        ReadOnlySpan<int> max = h.MaxHp;
        // The loop is capped at the shorter of slot count and health length so indexing hp stays
        // in range.
        int n = IntMath.Min(b.SlotCount, hp.Length);
        for (int i = 0; i < n; i++)
        {
            // Only a living player below full health; a downed one is refused.
            if (kind[i] != BodyKind.Player || hp[i] <= 0 || hp[i] >= max[i])
            {
                continue;
            }
            if (h.IsDown(i, tick))
            {
                continue;
            }
            EntityId who = b.EntityAt(i);
            // Not while fighting, and only within reach of a fire.
            if (runes.InFight(who, tick) || !NearFire(zone, b.X[i], b.Y[i]))
            {
                continue;
            }
            // Refused while hunted: a player running from a monster is standing where that monster
            // chose, and healing there turns the threshold into a race the healer always wins.
            if (Hunted(brain, who))
            {
                continue;
            }
            // The heal amount is derived from the player's max health and the tick.
            WarmthHealMessage heal = new(WarmthRules.StepHeal(max[i], tick));
            ctx.Send(who, ref heal);
        }
    }

    private static bool Hunted(IBrainView brain, EntityId me)
    {
        ReadOnlySpan<EntityId> target = brain.Target;
        ReadOnlySpan<MonsterState> state = brain.State;
        for (int i = 0; i < target.Length; i++)
        {
            // Only these four states count as hunting. A monster targeting this player in any
            // other state does not block healing.
            if (target[i] == me && state[i] is MonsterState.Chase or MonsterState.WindUp or MonsterState.Recover or MonsterState.Alert)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The flame's reach, compared in squared units. The boundary is inclusive: a player standing
    /// exactly on the radius line is near the fire.
    /// </summary>
    private bool NearFire(ZoneData zone, int x, int y)
    {
        // The reach is 5000 units, squared in long to 25,000,000, so the comparison with DistSq
        // needs no square root.
        const long rSq = 5000L * 5000L;
        // A hearth is always a fire.
        ReadOnlySpan<ZoneHearth> hearths = zone.Hearths;
        for (int i = 0; i < hearths.Length; i++)
        {
            ZoneHearth hth = hearths[i];
            if (IntGeometry.DistSq(x, y, hth.X, hth.Y) <= rSq)
            {
                return true;
            }
        }
        ReadOnlySpan<ZoneStation> stations = zone.Stations;
        for (int i = 0; i < stations.Length; i++)
        {
            ZoneStation s = stations[i];
            // Distance is checked first, so the kind lookup runs only for stations within reach.
            if (IntGeometry.DistSq(x, y, s.X, s.Y) > rSq)
            {
                continue;
            }
            // A station is a fire only if its kind is one of the fire defs.
            if (Array.BinarySearch(_fireKinds, s.Kind) >= 0)
            {
                return true;
            }
        }
        return false;
    }
}
