using Obririx.Sim.Kernel;
using Calrivan.World.Ports;
using Calrivan.World.Village;

namespace Calrivan.World.Modules;

/// <summary>The villager roster and its view seam.</summary>
internal sealed class VillagersTable : IVillagersView
{
 public const int SaveVersion = 1;

 /// <summary>The village data this view answers from.</summary>
 public readonly VillageData Data;

 // The bodies of the last zone asked for, recomputed when the zone changes.
 private ZoneData? _zone;
 private VillageBodies _bodies;

 public VillagersTable(VillageData data) => Data = data;

 public VillageBodies In(ZoneData zone)
 {
  // This is a reference comparison, so an equal but distinct zone object still triggers a
  // recompute.
  if (!ReferenceEquals(zone, _zone))
  {
   var z = zone;
   // Computed before either field is set, so a throw leaves the cached zone and bodies still
   // matching each other.
   var next = VillageBodies.In(Data, zone);
   _zone = z;
   _bodies = next;
  }

  return _bodies;
 }
}
