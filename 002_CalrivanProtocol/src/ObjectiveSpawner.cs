using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

// objective waves (docs/descent.md section 5): each wanted spawn is put into
// its level slot once that slot stands empty, a dormant slot being released first
internal sealed class ObjectiveSpawner(DescentAct act, DescentLevel level, int party,
    IReadOnlyDictionary<string, MonsterSpeciesDef> species)
{
    readonly Dictionary<uint, string> _names = Names(level);

    static Dictionary<uint, string> Names(DescentLevel level)
    {
        var names = new Dictionary<uint, string>();
        // a mark slot whose name hashes like a door slot's takes the entry over
        foreach (ObjectiveSlot o in level.DoorSlots) names[ContentId.Hash(o.Name)] = o.Name;
        foreach (ObjectiveSlot m in level.MarkSlots) names[ContentId.Hash(m.Name)] = m.Name;
        return names;
    }

    // the commands against the world now: a dormant slot is released first,
    // the spawn follows once the slot stands empty
    public void Commands(IObjectiveView objective, IDungeonView dungeon, List<Command> into)
    {
        // only called for an act that has objectives; a null here throws
        DescentObjectives objectives = act.Objectives!;
        foreach (ObjectiveSpawn spawn in objective.Wanted)
        {
            // the spawn names its slot by hash, so the state is read through the slot index
            EncounterSlotState populated = dungeon.Slot(dungeon.Data.SlotIndex(spawn.Slot));
            if (populated == EncounterSlotState.Cleared)
                into.Add(new SetEncounterSlotCommand(spawn.Slot, EncounterSlotState.Empty));
            // a slot released just now still reads Cleared here, so its spawn waits for a later
            // call that finds it Empty; a slot hash with no door or mark name never spawns
            if (populated != EncounterSlotState.Empty || !_names.TryGetValue(spawn.Slot, out string? slot)) continue;
            var groups = new List<EncounterFile.Group>();
            if (spawn.Wave == ObjectiveWave.Hold)
            {
                // with Parts 3 and Part 1, a seven-group wave yields groups 1 and 4
                IReadOnlyList<(string, int)> wave = objectives.Hold.Waves[spawn.Index].Groups;
                // one part of the wave's groups, every Parts-th from Part
                for (int i = spawn.Part; i < wave.Count; i += spawn.Parts)
                    groups.Add(new(slot, wave[i].Item1, wave[i].Item2, objectives.LeashMm));
            }
            else
            {
                // creep waves, the species cycling by wave index
                string creep = objectives.Creep.Species[spawn.Index % objectives.Creep.Species.Count];
                groups.Add(new(slot, creep, objectives.Creep.Count(spawn.Index), objectives.LeashMm));
            }
            foreach (Command command in act.Spawns(groups, party, species))
                // objective spawns always hunt
                into.Add(command is SpawnEncounterCommand pack ? pack with { Hunt = true } : command);
        }
    }
}
