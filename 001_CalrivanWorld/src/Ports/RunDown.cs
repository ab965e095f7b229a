using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/////
// BLEED-OUT AND SECOND WIND
/////

/// <summary>The knobs of a DBNO window, in the store's own ticks-per-second. A zero number is no
/// window: the player dies the moment it is down.</summary>
public readonly record struct RunDownRules(int BleedOutTicks, int StandPercent)
{
    /// <summary>
    /// Zero ticks means not Active, so a player under these rules dies the moment it is down.
    /// </summary>
    public static readonly RunDownRules None = default;

    /// <summary>The longest window a floor can buy, in milliseconds.</summary>
    public const int MaxBleedOutMs = 120_000;

    public bool Active => BleedOutTicks > 0;

    /// <summary>The window in milliseconds, cut down to whole ticks.</summary>
    public static RunDownRules Of(int bleedOutMs, int standPercent) =>
        new(bleedOutMs / 20, standPercent);

    /// <summary>
    /// A tick is 20 ms here, so the cap is 120000 / 20 = 6000 ticks; Of(10 ms) truncates to 0 ticks
    /// and fails this check.
    /// </summary>
    public bool Valid => BleedOutTicks is >= 1 and <= MaxBleedOutMs / 20
                         && StandPercent is >= 1 and <= 100;

    /// <summary>How much band a revived player comes back on. It is never nothing.</summary>
    public int StandHp(int maxHp) => IntMath.Max(1, maxHp * StandPercent / 100);

    /// <summary>Whether a second wind can carry the player: one is left, the player is down and
    /// not a wisp, and it is the only player body on the floor.</summary>
    public static bool SecondWindOpen(IBodyView bodies, IHealthView health, int secondWinds,
        int index, long tick) =>
        secondWinds > 0 && health.IsDown(index, tick) && !health.IsWisp(index)
        && PlayerBodies(bodies) == 1;

    /// <summary>How many player bodies there are, counted off the view rather than kept as a
    /// counter.</summary>
    public static int PlayerBodies(IBodyView bodies)
    {
        // Walks the whole kind array on every call; SecondWindOpen asks for exactly one, so zero
        // or two player bodies close the second wind.
        var kind = bodies.Kind;
        int n = 0;
        for (int i = 0; i < kind.Length; i++) if (kind[i] == BodyKind.Player) n++;
        return n;
    }
}

/// <summary>The ruleset's sentence on the bleed-out window and the revive stand.</summary>
public sealed record RunDownsCommand(RunDownRules Rules) : Command;

/// <summary>A player has stopped drawing its half: the bleed-out clock ran out, or a fall with no
/// window open.</summary>
public sealed record PlayerBledOutEvent(int Player) : SimEvent;

/// <summary>The team is down to nothing standing and the last player just took it for good.</summary>
public sealed record RunWipedEvent(int Player, int Players) : SimEvent;
