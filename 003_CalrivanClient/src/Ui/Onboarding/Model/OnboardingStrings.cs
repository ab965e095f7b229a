/*
 * Holds the onboarding card, objective, tip and arrival texts as constants, plus the string ids
 * under which each onboarding item is recorded as shown. OnboardingStrings.All gathers the texts
 * into one list, and OnboardingIds turns a HintKind or a place id into its id string. Two of the
 * texts, Distance and HintLoot, are format strings with a {0} slot that the caller fills.
 */
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Onboarding.Model;

/// <summary>
/// Player-facing text for onboarding. What to do stays on screen as an
/// objective until it is done; help the player did not ask for is one line
/// that fades.
/// </summary>
public static class OnboardingStrings
{
    public const string CardTitle = "Welcome to the vale";

    public const string CardLead =
        "A few things before you go. Monsters show their attacks before they strike, " +
        "so watch, then guard or roll.";

    /// <summary>
    /// Column headings for the card's two input schemes; the control lines below are labels for the
    /// rows.
    /// </summary>
    public const string KeyboardColumn = "Keyboard";
    public const string PadColumn = "Gamepad";

    public const string Move = "Move";
    public const string Attack = "Attack (press again to combo)";
    public const string Guard = "Guard (hold to block; press just as a hit lands: perfect guard)";
    public const string Dodge = "Dodge roll";
    public const string Swap = "Swap weapon";
    public const string Interact = "Talk, open, pick up";
    public const string Bag = "Bag and gear";
    public const string QuickSlots = "Quick slots (food and more)";
    public const string Map = "Map";
    public const string Menu = "Menu";
    public const string LeftStick = "Left stick";
    public const string DPad = "D-pad";
    public const string StartThenMap = "Start, then Map";
    public const string RightStickPress = "Right stick (press)";

    /// <summary>
    /// The card's dismiss button label; CardFooter tells the player where to reopen the card
    /// afterwards.
    /// </summary>
    public const string GotIt = "Got it";
    public const string CardFooter = "Settings, Interface shows this card again.";

    public const string ObjectiveHeading = "Objective";
    /// <summary>
    /// Same words as FirstObjective.Text in the quest model, but the two are separate literals, so
    /// an edit to one does not change the other.
    /// </summary>
    public const string FirstObjective =
        "Talk to Inga by the farmstead hearth";
    /// <summary>
    /// Format string for the distance to the objective; formatting it with 12 gives "12 m".
    /// </summary>
    public const string Distance = "{0} m";

    /// <summary>
    /// The hint texts pair one-to-one with the hint ids in OnboardingIds below.
    /// </summary>
    public const string HintDeath =
        "You're down! A party member can lift you back up, or rise at your hearth once " +
        "the timer runs out. Each fall wears your gear a little; a smith mends it.";
    // Loot lands in the bag directly, so the tip says where it went.
    public const string HintLoot =
        "First loot! It's in your bag ({0}). Wear what fits; better gear shows on you.";
    public const string HintVendor =
        "Vendors buy what you don't need and sell supplies. Sold the wrong thing? You can buy it back.";
    public const string HintUnguardable =
        "Red flash: roll, guard won't hold.";
    public const string HintFireArrow =
        "Shoot through fire to light your arrows.";

    /// <summary>
    /// Arrival lines are shown once per place; their ids come from OnboardingIds.Arrival.
    /// </summary>
    public const string ArrivalCamp =
        "Smoke, soot and friendly faces. The kiln keeper has work for you.";
    public const string ArrivalHearth =
        "Your hearth. When you fall, this is where you rise.";
    public const string ArrivalRootcellar =
        "Something old stirs below. Bring friends, and a light.";
    public const string ArrivalQuarryHamlet =
        "Stone dust and shut doors. The stonecutters count who came back.";
    public const string ArrivalQuarryHearth =
        "A hearth under the ridge. Warm your hands; the galleries are cold.";
    public const string ArrivalOldGalleries =
        "Old galleries, dug past the stones. Something answers your steps.";
    public const string ArrivalSunkenMine =
        "The boards are pried off. Cold air breathes up from below.";
    public const string ArrivalDrownedCrypt =
        "Black water over old graves. The crabs fled from here; something still broods below.";
    public const string ArrivalMill =
        "The wheel stands still. The miller will want a word about the weir.";
    public const string ArrivalWeir =
        "Something clicks and scuttles in the reeds below the weir.";

    /// <summary>Every line of player-facing text in this model.</summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        CardTitle, CardLead, KeyboardColumn, PadColumn, Move, Attack, Guard, Dodge,
        Swap, Interact, Bag, QuickSlots, Map, Menu,
        LeftStick, DPad, StartThenMap, RightStickPress, GotIt, CardFooter,
        ObjectiveHeading, FirstObjective, Distance,
        HintDeath, HintLoot, HintVendor, HintUnguardable, HintFireArrow,
        ArrivalCamp, ArrivalHearth, ArrivalRootcellar,
        ArrivalQuarryHamlet, ArrivalQuarryHearth, ArrivalOldGalleries,
        ArrivalSunkenMine, ArrivalDrownedCrypt, ArrivalMill, ArrivalWeir,
    };
}

/// <summary>Stable onboarding ids, persisted so a tip shown is not shown again.</summary>
public static class OnboardingIds
{
    /// <summary>
    /// These values are stored as the record of what was shown, so changing one means a stored
    /// entry under the old value no longer matches.
    /// </summary>
    public const string Controls = "controls";
    public const string HintDeath = "hint.death";
    public const string HintLoot = "hint.loot";
    public const string HintVendor = "hint.vendor";
    public const string HintUnguardable = "hint.unguardable";
    public const string HintFireArrow = "hint.fire_arrow";
    /// <summary>One-time tutorial scene.</summary>
    public const string WorkTutorial = "tutorial.work";

    /// <summary>
    /// Builds a place's arrival id by prefixing it, so "b6" gives "arrival.b6"; a null place id
    /// gives just "arrival.".
    /// </summary>
    public static string Arrival(string placeId) => "arrival." + placeId;

    public static string For(HintKind kind)
    {
        // Death, Loot, Unguardable and FireArrow each get their own id; the discard arm covers
        // Vendor and any other value, so every such kind maps to HintVendor.
        return kind switch
        {
            HintKind.Death => HintDeath,
            HintKind.Loot => HintLoot,
            HintKind.Unguardable => HintUnguardable,
            HintKind.FireArrow => HintFireArrow,
            _ => HintVendor,
        };
    }
}
