using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct CowPet(long HeldTicks, EntityId By, long FromTick, long UntilTick, long LickTick)
{
    public const long NoLick = -1L;

    public static readonly CowPet None = new(0, default, 0, 0, NoLick);

    /// The clock the cow's plan is sampled at: pulled back by the ticks it was held,
    /// and by however much of the current pet has already run, clamped to the pet's
    /// own span, so a petted cow stands still.
    public long PlanClockMs(long clockMs)
    {
        // Ticks count 20 ms each. With FromTick 10, UntilTick 15 and HeldTicks 3, clock 250 gives
        // 250 - 60 - 50 = 140.
        long fromMs = FromTick * 20L;
        long spanMs = (UntilTick - FromTick) * 20L;
        return clockMs - HeldTicks * 20L
            - IntMath.Clamp(clockMs - fromMs, 0, spanMs);
    }

    /// <summary>
    /// The pet runs from FromTick inclusive up to UntilTick exclusive.
    /// </summary>
    public bool PettedAt(long clockMs) =>
        clockMs >= FromTick * 20L
        && clockMs < UntilTick * 20L;

    public bool Licks => LickTick != NoLick;
}
