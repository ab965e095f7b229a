using Calrivan.Protocol;

namespace Calrivan.ClientCore;

/// <summary>What the health bar owes the screen right now — the inputs the draw loop hands over
/// every frame, named so the call site reads as what the screen knows rather than a wall of
/// positional numbers.</summary>
public readonly record struct HudState(
    /// <summary>False once the player has left the world — every bar is simply zero.</summary>
    bool InWorld,
    /// <summary>The player's health, 0–100.</summary>
    int HealthPercent,
    /// <summary>True once the player is down — the vignette and the getting‑up button follow.</summary>
    bool Down,
    /// <summary>The getting‑up fade: 0 standing, 1000 fully down.</summary>
    int FadePermille,
    /// <summary>The link's round trip, for the corner readout.</summary>
    int RttMs,
    /// <summary>The 64‑packet window's loss, 0–100.</summary>
    int LossPercent,
    /// <summary>The tiered reading of those two numbers — the cue is colour, never a separate toast.</summary>
    LinkQuality Link,
    /// <summary>Stamina, when the player is about to swing (<c>int.MinValue</c> = not announced).</summary>
    int Stamina = int.MinValue,
    /// <summary>Fades from full the frame a monster's attack lands on <i>this</i> player — the one
    /// moment the bar says "that was you" without the eyes having to leave the arena.</summary>
    int HitFlashPermille = 0,
    /// <summary>Fades from full when the server refused a keypress — the screen saying
    /// <i>no, too soon</i>.</summary>
    int NoDodgePermille = 0,
    /// <summary>Milliseconds until the player may stand; zero when rising is allowed, negative for
    /// no announcement.</summary>
    int RiseInMs = -1,
    /// <summary>The fill the rise button is actually drawing, in percent. Negative for no fill at
    /// all (standing).</summary>
    int ChipPercent = -1,
    /// <summary>The place-name banner for a place just entered: 0 once it has faded.</summary>
    int PlaceNamePermille = 0)
{
    /// <summary>True when a stamina value was announced.</summary>
    public bool HasStamina => Stamina != int.MinValue;

    /// <summary>True when stamina was announced and has gone below zero.</summary>
    public bool InDebt => HasStamina && Stamina < 0;

    /// <summary>True when the player is down and may stand now.</summary>
    public bool CanRise => Down && RiseInMs == 0;
}

/// <summary>A monster bar's input — the handful the screen keeps per creature it has sighted.</summary>
public readonly record struct MonsterBar(uint Id, int X, int Y, int HealthPercent);

/// <summary>How the last death was made: source (when the HP row carried one), attack name, the
/// outcome of the strike and its damage.</summary>
public readonly record struct DeathHit(string Source, string Attack, CombatOutcome Outcome, int Damage);

/// <summary>The link line's tier. The order ranks a worse line higher; a link not yet measured is Unknown.</summary>
public enum LinkQuality : byte { Unknown, Good, Fair, Poor }
