/*
 * Immutable value records that describe puzzle dungeon data: doors between rooms A and B, typed
 * points and encounter slots. Alongside them are commands that each name one hearth, lantern or
 * vent by id.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports
{
    // ─────────────────────────────────────────────────────────────────────
    //  SYMBOLIC PUZZLE RUNTIME DATA
    // ─────────────────────────────────────────────────────────────────────
    public readonly record struct DungeonDoor(
        uint Id, int A, int B, int X, int Y, bool Vertical,
        int HalfWidth, DoorRule Rule, int[] Links, int Need = 0,
        uint Key = 0)
    {
        /// <summary>
        /// Only the Roots and Vents rules make a door switch; any other rule gives false.
        /// </summary>
        public bool Switches =>
            Rule == DoorRule.Roots ||
            Rule == DoorRule.Vents;
        /// <summary>
        /// A Need of zero means every link counts, so three Links with Need 0 gives 3, while Need 2
        /// gives 2.
        /// </summary>
        public int Needed => Need == 0 ? Links.Length : Need;
    }

    public readonly record struct DungeonPoint(
        uint Id, DungeonPointKind Kind, int Room, int X, int Y);

    public readonly record struct EncounterSlot(
        uint Id, int Room, EncounterSlotKind Kind, int X, int Y,
        int RadiusMm, uint Roster, bool Optional);

    // ─────────────────────────────────────────────────────────────────────
    //  COMMANDS
    // ─────────────────────────────────────────────────────────────────────
    public sealed record TakeBrandCommand(uint Hearth) : Command;
    public sealed record LightLanternCommand(uint Lantern) : Command;
    public sealed record TurnVentCommand(uint Vent) : Command;
    public sealed record LightHearthCommand(uint Hearth) : Command;
}
