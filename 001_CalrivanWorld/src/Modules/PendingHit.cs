using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>A landing's timing and its strike, as data the hooks dereference by index.</summary>
/// <remarks>
/// <para>
/// The timing fields are the landing's clocks; the strike is the monster's own strike
/// message, so the witch is tested against the drawn animation rather than a guessed
/// box, and the area at a time is read back through <see cref="AreaAt"/>.
/// </para>
/// </remarks>
internal struct PendingHit
{
    public EntityId Defender;
    public EntityId Monster;
    public long HitMs;
    public long EndMs;
    public long NextMs;
    public bool SeenDodge;

    /// <summary>When the strike it landed <i>actually</i> opened — the landing clock's
    /// truth, not the planned swing's.</summary>
    public long DueMs;

    /// <summary>When the drawn landing itself bit.</summary>
    public long LandMs;

    /// <summary>The start of the strike's window; <see cref="AreaAt"/> counts its ticks from here.</summary>
    public long WindowMs;

    public MonsterStrikeMessage Strike;

    /// <summary>
    /// These read straight through to Strike, so they always agree with the strike the monster
    /// sent.
    /// </summary>
    public readonly int Damage => Strike.Damage;
    public readonly AttackId Attack => Strike.Attack;
    public readonly StrikeShape Shape => Strike.Shape;
    public readonly int X0 => Strike.X0;
    public readonly int Y0 => Strike.Y0;

    /// <summary>
    /// Windows count in 20 ms ticks with truncating division. 65 ms after WindowMs is tick 3, and
    /// 10 ms before it still gives tick 0.
    /// </summary>
    public readonly LiveArea AreaAt(long atMs)
        => StrikeWindow.At(in Strike, (int)((atMs - WindowMs) / 20));
}
