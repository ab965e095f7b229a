using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

public static partial class StaffLook
{
    /// <summary>The bolt's radius in metres for a staff row, as the shipped staff moveset sizes it.</summary>
    private static float BoltM(int row) => Move(row).BoltMm / 1000f;

    /// <summary>The bolt's flight speed in metres per second for a staff row.</summary>
    private static float Speed(int row) => Move(row).BoltSpeedMps;

    /// <summary>A staff row: a single move's index, or 3 + a charged move's (<see cref="Staff.HitOf"/>).</summary>
    private static MovesetMove Move(int row) => row < 3 ? Staff.Set.Moves[row] : Staff.Set.Charged[row - 3];
}
