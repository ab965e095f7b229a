namespace Calrivan.Client.Net.Views;

/// <summary>The shared clip names, kept once here so the retimes and actors read the same
/// constants.</summary>
public static class Clips
{
    /// <summary>
    /// Each value is the exact, case-sensitive clip key that ClipTiming hands to the actor and
    /// ClipPlan. Changing a value changes which clip is looked up and timed.
    /// </summary>
    public const string Idle = "idle";

    /// <summary>A persistent NPC's idle.</summary>
    public const string IdleNpc = "idle_npc";

    // Locomotion and reactions.
    public const string Walk = "walk";
    public const string Run = "run";
    public const string StrafeL = "strafe_l";
    public const string StrafeR = "strafe_r";
    public const string Hit = "hit";
    public const string Death = "death";
    public const string DodgeRoll = "dodge_roll";

    // Sword: the swing triple and the heavy's gather and strike.
    public const string Sword1 = "sword_1";
    public const string Sword2 = "sword_2";
    public const string Sword3 = "sword_3";
    /// <summary>
    /// The gather and the strike are separate keys, so each is looked up and timed on its own.
    /// </summary>
    public const string SwordHeavyGather = "sword_heavy_gather";
    /// <summary>The sword heavy's strike.</summary>
    public const string SwordHeavy = "sword_heavy";

    // Greataxe: the swing triple, and the heavy as a gather + strike pair.
    public const string Greataxe1 = "greataxe_1";
    public const string Greataxe2 = "greataxe_2";
    public const string Greataxe3 = "greataxe_3";
    /// <summary>
    /// As with the sword, the greataxe heavy's gather and strike differ only by the _gather suffix.
    /// </summary>
    public const string GreataxeHeavyGather = "greataxe_heavy_gather";
    public const string GreataxeHeavy = "greataxe_heavy";

    /// <summary>The greatsword heavy's clip.</summary>
    public const string GreatswordHeavy = "greatsword_heavy";

    // Staff: cast, bolts, the charge stage and its releases by charge level.
    /// <summary>The charge stage's opening.</summary>
    public const string StaffCast = "staff_cast";
    public const string StaffBolt1 = "staff_bolt_1";
    public const string StaffBolt2 = "staff_bolt_2";
    public const string StaffFlare = "staff_flare";
    public const string StaffGather = "staff_gather";
    public const string StaffRelease1 = "staff_release_1";
    public const string StaffRelease2 = "staff_release_2";
    public const string StaffRelease3 = "staff_release_3";

    // Bow.
    public const string BowShoot = "bow_shoot";
    /// <summary>The light action's clip: drawn and fired as one clip, no charge state.</summary>
    public const string BowQuick = "bow_quick";

    // Blocking.
    public const string Block = "block";
    /// <summary>
    /// The greataxe block and idle keys put the weapon last, unlike the weapon-first attack keys.
    /// </summary>
    public const string BlockGreataxe = "block_greataxe";
    public const string IdleGreataxe = "idle_greataxe";

    /// <summary>The guard + shield snap.</summary>
    public const string PerfectGuard = "perfect_guard";
    public const string PerfectGuardGreataxe = "perfect_guard_greataxe";

    // Recovery: the shoulder bash and the weapon swap.
    public const string ShoulderBash = "shoulder_bash";
    public const string WeaponSwap = "weapon_swap";

    // One-shot bodies.
    public const string ReviveKneel = "revive_kneel";
    public const string Rise = "rise";
    public const string Eat = "eat";
    public const string DoorEnter = "door_enter";

    // Rune attacks.
    public const string RuneMend = "rune_mend";
    public const string RuneBrand = "rune_brand";
    public const string RuneCleave = "rune_cleave";
    public const string RunePin = "rune_pin";
    public const string RuneThrust = "rune_thrust";
    public const string RuneWhirl = "rune_whirl";
    public const string RuneCrack = "rune_crack";

    public const string RuneLeap = "rune_leap";
    public const string RuneTumble = "rune_tumble";

    /// <summary>Long range's projectile window.</summary>
    public const string RuneVolley = "rune_volley";

    // Work bodies.
    public const string Chop = "chop";
    public const string Forage = "forage";
    public const string CraftBench = "craft_bench";
    public const string CookStir = "cook_stir";

    // Fishing.
    public const string FishWait = "fish_wait";
    public const string FishReel = "fish_reel";
    public const string FishShow = "fish_show";

    /// <summary>A body's response to being petted.</summary>
    public const string PetScratch = "pet_scratch";
    /// <summary>
    /// The suffixes are l and r. TurnFor gives TurnRight for a zero or NaN yaw rate.
    /// </summary>
    public const string TurnLeft = "turn_l";
    public const string TurnRight = "turn_r";

    /// <summary>Which turn a body's spin wears: a positive yaw rate gets the left-turn clip, anything
    /// else the right-turn clip.</summary>
    public static string TurnFor(float yawRate) => yawRate > 0 ? TurnLeft : TurnRight;

    /// <summary>The monster rig's clips: prowl/gallop are locomotion; the rest are shared across
    /// rigs.</summary>
    public static class Monster
    {
        /// <summary>
        /// Monster keys carry no rig prefix. Monster.Turn is turn, not turn_l or turn_r.
        /// </summary>
        public const string Prowl = "prowl";
        public const string Gallop = "gallop";

        /// <summary>Prowl→gallop bridge.</summary>
        public const string Lunge = "lunge";
        public const string Turn = "turn";
        public const string Idle2 = "idle2";
        public const string Idle3 = "idle3";

        /// <summary>Held past death's end.</summary>
        public const string DeathP3 = "death_p3";
    }
}
