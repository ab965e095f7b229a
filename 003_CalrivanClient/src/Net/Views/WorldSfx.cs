using Godot;
using Calrivan.ClientCore;

namespace Calrivan.Client.Net.Views;

/// <summary>Plays world sound cues by id.</summary>
/// <remarks>
/// One implementation plays the cues; <see cref="SilentSfx"/> does nothing, so callers can be handed
/// it instead of checking whether sound is on.
/// </remarks>
public interface IWorldSfx
{
    /// <summary>
    /// The only member with no default body, so every implementation, SilentSfx included, must
    /// write it out. Default arguments come from the type a call is made through, so callers
    /// holding an IWorldSfx get null and false from here, whatever an implementation declares.
    /// </summary>
    void Play(string id, Vector3 at, string? species = null, bool others = false);

    /// <summary>Starts a looping cue and answers with its handle.</summary>
    /// <remarks>
    /// By default nothing is started and zero is answered, which keeps <see cref="MoveLoop"/> and
    /// <see cref="StopLoop"/> quiet calls for implementations that hold no loops.
    /// </remarks>
    long Loop(string id, Vector3 at, bool others = false) => 0;

    /// <summary>Moves a held loop; by default does nothing.</summary>
    void MoveLoop(long loop, Vector3 at) { }

    /// <summary>Stops a held loop, fading it out; by default does nothing.</summary>
    void StopLoop(long loop, float fadeSeconds = 0.06f) { }
}

/// <summary>Sound switched off; <see cref="SilentSfx.Instance"/> plays nothing.</summary>
public sealed class SilentSfx : IWorldSfx
{
    /// <summary>
    /// Holds no state, so one shared instance can serve every caller. It writes no loop members.
    /// Loop, MoveLoop and StopLoop are the interface defaults, reachable only through an IWorldSfx
    /// reference, and there Loop answers zero.
    /// </summary>
    public static readonly SilentSfx Instance = new();
    /// <summary>
    /// Ignores every argument, including a null or unknown id.
    /// </summary>
    public void Play(string id, Vector3 at, string? species = null, bool others = false) { }
}

/// <summary>
/// The fixed Sfx ids, named once instead of written out wherever they are played, so that changing an
/// id here reaches every cue at once.
/// </summary>
public static class Sfx
{
    // Feet, and the tell that a swing is about to come.
    public const string Footstep = "footstep";
    /// <summary>
    /// These are const, so each value is copied into the assemblies that use it when they are
    /// built. After changing an id, rebuild those too, or they keep playing the old string.
    /// </summary>
    public const string Dodge = "dodge";
    public const string Swing = "swing";
    public const string SwingWhiff = "swing_whiff";
    public const string GreataxeChop = "greataxe_chop";
    public const string GreataxeOverhead = "greataxe_overhead";
    // Sorcery.
    public const string StaffBolt = "staff_bolt";
    public const string StaffFlare = "staff_flare";
    /// <summary>
    /// Three separate ids, one per charge step. Play takes no level argument, so each step needs
    /// its own id.
    /// </summary>
    public const string StaffCharge1 = "staff_charge_1";
    public const string StaffCharge2 = "staff_charge_2";
    public const string StaffCharge3 = "staff_charge_3";
    public const string StaffHeavyBolt = "staff_heavy_bolt";
    public const string StaffPiercingBolt = "staff_piercing_bolt";
    public const string StaffBurst = "staff_burst";
    /// <summary>A bolt in the air, played as a loop; see <see cref="IWorldSfx.Loop"/>.</summary>
    public const string BoltTravel = "bolt_travel";
    public const string BoltImpact = "bolt_impact";
    public const string Counterspell = "counterspell";
    public const string StaffAttune = "staff_attune";
    // Ranged.
    public const string BowTink = "bow_tink";
    public const string TrueShot = "true_shot";
    public const string SpoilingShot = "spoiling_shot";
    // The blade's other talents and the guard's window.
    public const string SwordHeavyGather = "sword_heavy_gather";
    public const string SwordHeavy = "sword_heavy";
    public const string CounterThrust = "counter_thrust";
    public const string ShieldBash = "shield_bash";
    public const string CleanDodge = "clean_dodge";
    public const string UnblockableSting = "unblockable_sting";
    public const string TwoBeatTell = "two_beat_tell";
    public const string TargetWarn = "target_warn";
    public const string BigAttack = "big_attack";
    public const string BossPhase = "boss_phase";
    public const string CounterChop = "counter_chop";
    public const string FireArrow = "fire_arrow";
    // The consequence of a hit, by what received it.
    public const string HitSword = "hit_sword";
    public const string HitAxe = "hit_axe";
    public const string HitStaff = "hit_staff";
    public const string HitArrow = "hit_arrow";
    public const string HitCrit = "hit_crit";
    public const string HitBody = "hit_body";
    public const string HitKill = "hit_kill";
    // Ranged weapon instruments.
    public const string BowDraw = "bow_draw";
    public const string BowRelease = "bow_release";
    // Guard.
    public const string Guard = "guard";
    public const string GuardBlock = "guard_block";
    public const string GuardBreak = "guard_break";
    public const string PerfectGuard = "perfect_guard";
    // The beast's half, and what is lost.
    public const string PlayerHurt = "player_hurt";
    public const string MonsterTelegraph = "monster_telegraph";
    public const string MonsterBite = "monster_bite";
    public const string MonsterDeath = "monster_death";
    public const string LootDrop = "loot_drop";
    // Loot, chests, coins, the entry brands.
    public const string ItemPickup = "item_pickup";
    public const string ChestOpen = "chest_open";
    public const string ChestClose = "chest_close";
    public const string CoinsIn = "coins_in";
    public const string CoinsOut = "coins_out";
    public const string BrandTake = "brand_take";
    // Lights.
    public const string BrazierLight = "brazier_light";
    public const string BrazierDouse = "brazier_douse";
    public const string LanternLight = "lantern_light";
    public const string LanternRise = "lantern_rise";
    public const string Vent = "vent";
    // Dialogue and doors.
    public const string DialogueOpen = "dialogue_open";
    public const string DialogueClose = "dialogue_close";
    public const string NpcBlip = "npc_blip";
    public const string DoorOpen = "door_open";
    public const string DoorClose = "door_close";
    // Rites and work.
    public const string Eat = "eat";
    public const string RuneCast = "rune_cast";
    public const string RuneMend = "rune_mend";
    public const string Revive = "revive";
    public const string GatherChop = "gather_chop";
    public const string GatherForage = "gather_forage";
    public const string GatherMine = "gather_mine";
    public const string CraftWork = "craft_work";
    public const string CookWork = "cook_work";
    public const string QuestAccept = "quest_accept";
    public const string QuestComplete = "quest_complete";
    public const string LevelUp = "level_up";

    /// <summary>Ids that are deliberately left unplayed.</summary>
    public static readonly string[] OffOnPurpose = [Footstep];
}
