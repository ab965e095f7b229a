using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>The standing AI brain (POZOR: brain.md). Slim slice: behaviors, hit-stun, knockback, per-monster
/// species/level, aggro, target, and the lunge — everything beyond decision/integration stays wrapper-side.</summary>
public interface IBrainView
{
    int MonsterCount { get; }                      // = IMonsterView.Count
    int ThinkingLastTick { get; }
    /// <summary>
    /// ReadOnlySpan is a ref struct, so no class field can hold it; re-read each span property
    /// where it is used instead of caching it.
    /// </summary>
    ReadOnlySpan<MonsterState> State { get; }
    /// <summary>
    /// One span carries two meanings, so read it together with State for the same monster to know
    /// which end it marks.
    /// </summary>
    ReadOnlySpan<long> StateUntilTick { get; }     // recover/wind-up end, or respawn-ready tick
    LandTicks LandTicksOf(int monster);            // derived frame-land times -> ticks
    /// <summary>
    /// A short limits each velocity component to -32768..32767; DesiredVy has the same range.
    /// </summary>
    ReadOnlySpan<short> DesiredVx { get; }         // last chosen velocity
    ReadOnlySpan<short> DesiredVy { get; }
    /// <summary>
    /// A byte heading allows at most 256 distinct facing values.
    /// </summary>
    ReadOnlySpan<byte> LungeHeading { get; }       // wind-up facing direction Q
    ReadOnlySpan<int> LungeFromX { get; }
    ReadOnlySpan<int> LungeFromY { get; }
    ReadOnlySpan<int> HomeX { get; }
    ReadOnlySpan<int> HomeY { get; }
    ReadOnlySpan<int> LeashMm { get; }
    ReadOnlySpan<uint> Species { get; }
    ReadOnlySpan<int> Level { get; }
    /// <summary>
    /// Per-mille is parts of 1000: 250 reads as a quarter, 1000 as the whole.
    /// </summary>
    MonsterSpeciesDef SpeciesDefOf(int monster);   // hit-stun per-mille asks (brains-3 hit stun)
    ReadOnlySpan<EntityId> Target { get; }
    bool KeepsHold(int monster);                                    // brains-6: the aggro read (script-call + wrapper bankers)
    bool Chilled(int monster, long tick);                            // brains-6: hit-stun asks; same `<= now`
    /// <summary>
    /// FrozenUntil takes no tick, so comparing its result with the current tick is left to the
    /// caller.
    /// </summary>
    long FrozenUntil(int monster);
    // brains-7 skirmisher reads (the wrapper's Thinking/strafe-rider bankers):
    int HoldOf(int monster, EntityId player);        // brains-7: scripted keep-distance, 0 default
    /// <summary>
    /// Values above 3 carry no name here; treat them as unknown rather than as none.
    /// </summary>
    ReadOnlySpan<byte> Action { get; }                // brains-7: 0 none | 1 volley | 2 burst | 3 lob
    ReadOnlySpan<byte> LobSteps { get; }              // brains-7: lob-tell countdown
    /// <summary>
    /// Summons has no separate count member, so the span's length is the column count.
    /// </summary>
    ReadOnlySpan<MonsterSummon> Summons { get; }      // brains-7: scripted staggered-respawn columns
    long SummonedThrough { get; }                     // brains-7
    /// <summary>
    /// dx and dy are signed offsets, so the answer can change with the side the hit comes from. As
    /// a percent, 100 leaves damage unchanged; at 40, a 50-point hit becomes 20.
    /// </summary>
    int FrontDamagePercent(int monster, int dx, int dy);  // frontal block (Brain_DamagePercent)
    /// <summary>
    /// The caller supplies hp and maxHp with the tick, so pass the values the health spans show for
    /// this monster.
    /// </summary>
    int HealthFloor(int monster, int hp, int maxHp, long tick); // drop-floor (Brain_HealthFloor)
    int FireDamagePercent(int monster);                 // brains-3
    int PriorCircle(int monster);                       // brains-6 starter-camp-first (scream convoy)
    /// <summary>
    /// The damage type is a parameter, so one monster can answer differently for each type.
    /// </summary>
    DamageAffinity AffinityOf(int monster, DamageType type);    // brains-6 the player (fire; +swift floors) or actor (cold; cover halves fire)
    bool RotGrown(int monster);                         // brains-6 target isn't PlayerCharacter (heartrot torn)
    // slice-2 bosses (pure): the Rootgrown Captain's #88 combo counter; the Ironrot Hulk's #89 storm counter
    // + #85 crossfire parens; the Thrallmaker's #79 ring-blood stagger — the renderer payloads, edit support defers.
    int HeartrotMeter(int monster);                     // brains-6 hit meter
    bool FireImmune(int monster);                       // brains-6 blocked-fire target's WantedLevel gate
    // ---- slice-3 reads (host Authoring / overlord wrappers; the wrapper OWNS awake refs + Phase decisions) ----
    bool IsTestMonster(int monster);                    // fixtures tuned to the pre-§3.2 ranks keep them
    long ClearGroupOf(int monster);                     // the wake-cascade group (0 = none)
    uint HoldSiteOf(int monster);                       // the boss's lantern-site eid (0 none)
    /// <summary>
    /// As an out parameter, alive is always assigned before the call returns, even when the
    /// returned pool is empty.
    /// </summary>
    EntityId HoldPool(uint site, out int alive);        // the schema-36 site -> its probe pool
    /// <summary>
    /// Pairs with TaprootBossAt, whose k counts from 0 up to one below this value.
    /// </summary>
    int TaprootBossCount { get; }                       // boss-wolf targeting order (schema-38 local order)
    int TaprootBossAt(int k);
    /// <summary>
    /// Per-mille again: 500 reads as half of 1000.
    /// </summary>
    int PoiseOf(int monster);                           // effective poise at one glance (per-mille, §3.3)
    int NightMemberCount { get; }                       // rank-first roster names (centralized-level)
    // the Night Owner's scripted calls (plan-owner-6):
    bool NightApplied(int monster);                     //   one-shot mutations landed
    /// <summary>
    /// Clock is 0, so a default NightMode reads as Clock, not as a forced Day or Night.
    /// </summary>
    NightMode NightForce { get; }                       //   Clock/Day/Night
    /// <summary>
    /// One int per camp, so the span's length is the camp count this port exposes.
    /// </summary>
    ReadOnlySpan<int> NightCampsWanted { get; }         //   wanted count per camp
}

/// <summary>Awake cells and their monster/player members.</summary>
public interface ICellView
{
    bool IsAwake(int cell);
    int AwakeCellCount { get; }
    /// <summary>
    /// A span cannot be null, so a cell with no members gives a zero-length span. The same holds
    /// for Players.
    /// </summary>
    ReadOnlySpan<int> Members(int cell);   // monster indices
    ReadOnlySpan<int> Players(int cell);   // player indices (schema 23 HuntBroker's seed)
    int CellOfIndex(int index);
}

/// <summary>Wallet: plain non-negative integer, no caps, no progression. The sim echoes coins at
/// `Wallet.cs:25-28` under `debug runtime state`; this port is the single read seam for it.</summary>
public interface IWalletView
{
    /// <summary>
    /// There is no cap, so the value can pass int's range; keep it in long.
    /// </summary>
    long Coins(EntityId entity);
}

/// <summary>The CRAFT10 recipe table + each station's one live job (POZOR: crafting-1; §5.2). Recipes are sorted by id;
/// the table is emptied after the level-98 judge (host Authoring) so being ON the station is the only way to start.</summary>
public interface ICraftingView
{
    IReadOnlyList<RecipeDef> Recipes { get; }
    RecipeDef Recipe(uint hash);                       // the id's row, or null
    WorkState Working(EntityId entity);                // the live job at a workbench/cookfire (.None if idle or a batch)
    /// <summary>
    /// The caller owns and passes the list, so one list can be reused across frames without
    /// allocating per call.
    /// </summary>
    void BatchDue(long tick, List<int> slots);         // the batch cycles due this frame (pure echo — the kind-10 route skips the chest)
}

/// <summary>Descent run state: act/depth, sparks, the camp's offers and pots, and per-character embers,
/// modifiers and seats.</summary>
public interface IDescentView
{
    bool Active { get; }                       // dirty `Descent.Started`
    int Act { get; }
    int Depth { get; }
    int LastDepth { get; }
    int Sparks { get; }
    int SecondWinds { get; }
    bool Wiped { get; }
    bool IsRunBody(EntityId e);                               // per-viewer Borrow predicate
    int Embers(EntityId e);                                   // the character's ledger (fresh — after add_embers)
    uint Modifier(EntityId e, int slot);                       // 0 = empty
    byte Seat(EntityId e);
    int Earned(EntityId e);                                   // the Spark mirror read
    int AwayStanding { get; }
    int Camp { get; }
    bool CampOpen { get; }
    bool Aura { get; }
    /// <summary>
    /// Offer, OfferPrice and OfferSold share the (character, k) key. Read them with the same pair
    /// for one offer row.
    /// </summary>
    uint Offer(EntityId e, int k);
    int OfferPrice(EntityId e, int k);
    bool OfferSold(EntityId e, int k);                        // "you already claimed this" gate
    int RerollPrice(EntityId e);
    /// <summary>
    /// PotBuyAt, PotPrice and PotFilled take only a pot index. PotGiven adds the character, giving
    /// one character's share of pot k.
    /// </summary>
    PotBuy PotBuyAt(int k);
    int PotPrice(int k);
    int CampHeads { get; }                                     // heads filled this camp
    int PotFilled(int k);
    int PotGiven(EntityId e, int k);                           // per (character, pot) recipe
}

/// <summary>Discoverable places and the per-character discovered bits.</summary>
public interface IDiscoveryView
{
    IReadOnlyList<PlaceDef> Places { get; }
    bool Has(EntityId entity, int bit);
}

/// <summary>Reach + locked-door geometry, read off the grid's V2W cell-grid primitives (Grid.cs:541-618) — this seam
/// holds no grid and owns no blob bytes; the wrapper builds it from its own DungeonData (#148). MUST equal
/// ObririxWorldIndex.Reaches/ReachesLocked: that pair is the .2-compat surface (kept until #119 C2.5), so this is their
/// failure-clean shape. No dirty gate — the answer is a pure function of its arguments, and the failure-clean default
/// lets a unit build answer with a real field behind this port.</summary>
public interface IReachTest
{
    bool Reaches(int x, int y);   // .2 reach semantics: Vis.Any | Walk.Any; primary-link closure, no locked doors
}

/// <summary>The dungeon's FULL mirror-data shape (sim options.md §M). Shape only — the keylist, the live/static
/// split, and which doors/points mirror are plan-room-childkeyless-4 questions (`runtime.md:United-crate-2`).</summary>
public interface IDungeonView
{
    bool Active { get; }                       // dirty `Dungeon.Entered` gates the blob's tail keys
    DungeonData Data { get; }
    int RoomOf(int x, int y);                 // containing room or -1 (DungeonData.RoomOf, Dungeon.cs:354-366)
    bool DoorOpen(int door);                  // OpenState/IsOpen (Authoring.cs:157-160 · Authoring.Queries.cs:14)
    int RootExtent(int door);                 //   DoorData.ExtentPermille (Dungeon.Queries.cs:38)
    bool RootsGrowing(int door);              //   sim-private RootLocks ∩ open_points_mask (§65)
    bool PointOn(int point);                  //   sim-private ChannelLit (§65; Grid.cs:1258-1261)
    bool PointRotted(int point);              // DungeonData.PointsRotted (Grid.cs:1213-1217)
    long SpilledTick(int point);              // PointSpilledTick, Never when clean (Authoring.Queries.cs:20)
    EncounterSlotState Slot(int slot);        // SlotState and the FireSlot clocks (EncounterFire.cs:514-555) — live edge
    bool PacksClear(byte floor);              // PacksCleared
    bool PointHeld(int point);                // PointHeldFrame == Game.Frame (Grid.cs:1293-1296) — transient edge
    int LastHearth { get; }                   // LastHearthCrossed, -1 none (Authoring.cs:305)
    bool CarriesBrand(EntityId entity);       // .Brand item get
    bool BossDefeated { get; }                // clamped to >= Depth (Queries.cs:33-34)
    bool ChannelBurning(int channel);         // static mirror, plan-room-childkeyless-4; Grid.cs:1264-1267
    long DoorsChangedTick { get; }            // new: the change clock over open_doors_mask ∪ open_points_mask
    /// <summary>
    /// dest is a caller-provided span, so the call allocates no array for its result; the caller
    /// chooses how much room to give.
    /// </summary>
    int VisibleRooms(int room, Span<int> dest);                         // Vis bit, Grid.cs:545-551 (port m2)
    /// <summary>
    /// Two endpoints are given, so the answer covers the whole segment between them, not a single
    /// cell.
    /// </summary>
    bool Blocks(int x0, int y0, int x1, int y1);                        // segment ladder, Grid.cs:557-618 (port)
    bool DoorPortal(int door);                                          // port-access-key
    /// <summary>
    /// Same segment shape as Blocks plus an entity, so the answer can differ from one entity to
    /// another.
    /// </summary>
    bool PortalHolds(EntityId who, int x0, int y0, int x1, int y1);     // Grid.RunnerHolds (wasm Grid.cs)
}

/// <summary>Kit uptime (sim options.md §H). Live gate: `CraftKit` non-default; the per-viewer surface read prefers the
/// already-exported `crafting` array (learned_recipes), so the wrapper reads `kits_used` only for descent gear.</summary>
public interface IDurabilityView
{
    int KitsUsed(EntityId entity);
}

/// <summary>Surface behind move speed (POZOR: surfaces-1 §4) + the PS-3 rot-wade icor reads. Type off the 120 cm
/// tile; -1 = 122×122 dirty rect; refusal count; the surfaces section = per-chunk tile maps (§3).</summary>
public interface ISurfaceView
{
    SurfaceType TypeAt(int x, int y);
    /// <summary>
    /// Wet and RotWeakened take a tick, so an answer holds only for the tick passed.
    /// </summary>
    bool Wet(EntityId e, long tick);   // predicate helper, not a mirror
    bool RotWeakened(EntityId e, long tick);
    int ChunkCount { get; }
    /// <summary>
    /// ChunkCell and ChunkTiles take the same k, which runs from 0 up to one below ChunkCount.
    /// </summary>
    int ChunkCell(int k);
    ReadOnlySpan<SurfaceTile> ChunkTiles(int k);
    long Changes { get; }
    int Refused { get; }
}

/// <summary>Hazard slice (POZOR: surfaces-1 §5): hostile areas, read-only — the sim owns the AABB/tick
/// rules and the magicless refusal. `Live` is the dirty list, slot order = add order; `Refused` counts the
/// magicless bypasses (the contract's D11 counter, exported here now that the sim owns the check).</summary>
public interface IHazardView
{
    ReadOnlySpan<HazardState> Live { get; }
    int Refused { get; }
}

/// <summary>Per-area wooing socket — the end of waiting around for the fish to do the work
/// Presentation-only: fill starves the card and doubles the pick, a reel
/// at 0 breaks, none of it enters bite/snap/lay/nibble (§B). The port owns NOTHING: the host
/// keeps `_fillProvider`/`_revealProvider`/`OnReelEnd` subscriptions (fillable-area-socket-1)
/// and re-echoes `FishingState` at crest/extinction/re-socket; wrappers cache these rows and probe the
/// láká pool fresh at their read (G9). In-port because IHealthView is the proof — the sim is the named
/// consumer of the simulation-sibling canon (C2-4 residual: the port set no longer stops at the wasm door).</summary>
public interface IFishingView
{
    FishingState Fishing(EntityId entity);                       // idle until fishermen-4 echoes gear
    int SpotOpen(int node);                                      // node_charges beyond the comparable-band cap; 0 when at cap
    /// <summary>
    /// The tick passed is the one compared, so the same spot can read tired at one tick and not at
    /// a later one.
    /// </summary>
    bool Tired(EntityId entity, int spot, long tick);            // spot_tired_until in the future (fishermen-3 half-roll reread)
    IReadOnlyList<FishDef> Fish { get; }                         // sim table is canon (G21-1 deletes the card's copy)
    IReadOnlyList<FishBoardDef> Boards { get; }
}

/// <summary>Per-character food status.</summary>
public interface IFoodView
{
    FoodStatus StatusOf(EntityId e);
}

/// <summary>Runes page (schema 33): the Ward runeplate's food-preserving state. No descent rules here — the levers, WARD,
/// and WASTE live in the sim (plan-ward-2); this page is read-only by nature.</summary>
public interface IRuneView
{
    RuneState StateOf(EntityId e);
    bool Mending(EntityId e);
    bool InFight(EntityId e, long tick);    // rune_fight: hp out of mild-band, bounced the down line since WASTE reset. Judgments (M5):
                                            //   ALIVEnotUP = hp>0 && Down off; occupied-slot = key non-empty (command.rs:1858). Frozen reads the pool.
}

/// <summary>Now-pages XP bar: level / XP toward next / the slice-1 recipe curve (Stats.cs:201).
/// Ignored fields (weapon damage, stat attunement, crit) are plan-owned at 0/None.</summary>
public interface ISkillsView
{
    IReadOnlyList<SkillDef> Skills { get; }                       // rows from run start (descent-3 over-cap); sim order is canon now
    int Xp(EntityId entity, int skill);                           // skill = OakWhittle…Fishing (indices 0-7)
    int Level(EntityId entity, int skill);
    GatherState Gathering(EntityId entity);                       // sampling_node = 0 when no node is live
    int NodeCount { get; }                                        // fallen logs leave the array (node-bodies)
    int Charges(int node);
    int NodeOfBody(int bodyIndex);                                // the MaterialNode record behind body i
    EntityId NodeEntity(int node);                                // bodies-entity-identity-1 — the node row's keeper
}

/// <summary>Combat-profile page data for the player (PLAN.md §6/§13.1, schema 9).</summary>
public interface ITalentView
{
    TalentRulesDef Rules { get; }
    IReadOnlyList<TalentNode> Nodes { get; }
    int ActiveSlot(EntityId e);
    AttributeSpread Spread(EntityId e, int slot);
    int Rank(EntityId e, int slot, uint node);
    int TalentPointsSpent(EntityId e, int slot);
    int Passive(EntityId e, TalentEffect effect);          // schema-27 sim-computed passive (command.rs:1949-1956)
    AbilityBinding Bar(EntityId e, int slot, int barSlot);
    long SwitchReadyTick(EntityId e);
}

public interface IPartyView
{
    uint PartyOf(int index, uint generation);            // membership at render now; emptied after the level-98 judge
}

/// <summary>Character sheet. The live snapshot is shared/party-synced state —
/// E5 echo-3's application is #113 (OWED). The LOCAL combat loadout stays client-side: three live attunement
/// switches. The wrapper offers bare (gear OUT of scope).</summary>
public interface IStatView
{
    StatBlock At(int index, uint generation);
    StatBlock Bare { get; }
    /// <summary>
    /// Worked: level 0 needs 1, level 3 needs 16, level 9 needs 100.
    /// </summary>
    int XpToNext(int level);                             // (L+1)^2; the EXP front's bar denominator
}

/// <summary>Shared/party-synced party level. The host keeps the eid labels/grove graveyard,
/// `_raceOptions`, and the React side; the port owns the rows.</summary>
public interface ILevelSyncView
{
    int SyncLevel { get; }           // clamped level when shared-sync applies, else player level
    int PartySyncOf(int index, uint generation);
}

/// <summary>Loadout = item ledger slots (Schema B, L4): the five visual categories + utility — the SAME ids
/// damage reads. "Unarmed" is -1. Empty <c>Items</c> ⇒ ungeared viewers read the earmuff fallback.</summary>
public interface ILoadoutView
{
    Loadout At(int index, uint generation);
    ItemStack WornAt(EntityId entity, ItemSlot slot);    // one viewed equipment slot — live read, NO mirror (command.rs:2632-2650)
}

/// <summary>Bag slots, the remaining item ids and the item def table.</summary>
public interface IInventoryView
{
    ItemStack At(EntityId entity, int slot);
    int IdsLeft { get; }
    ItemDef Def(uint def);
}

/// <summary>Health, guard, down/rise, revive and arrow state per body index.</summary>
public interface IHealthView
{
    ReadOnlySpan<int> Hp { get; }
    /// <summary>
    /// The Ms spans are wall milliseconds, while RiseAtTick, AutoRiseAtTick and GraceUntilTick are
    /// in ticks. Never compare one against the other without converting.
    /// </summary>
    ReadOnlySpan<long> GuardStartMs { get; }       // WALL 1/1000s, like BodyState.RotGuardStarted
    ReadOnlySpan<long> GuardJudgedMs { get; }      // ColdJudged (combat.md §11): minus the full held [start, judge] gap
    int PendingHits { get; }
    ReadOnlySpan<int> MaxHp { get; }
    long Kills { get; }
    long PlayerDeaths { get; }
    ReadOnlySpan<int> Stamina { get; }             // observable projection (BodyState.Stamina, damage.md §4)
    ReadOnlySpan<long> RiseAtTick { get; }         // scalar adapter over the pair (bodies-downstate-y.md §6)
    ReadOnlySpan<long> AutoRiseAtTick { get; }     //   the UNREVIVABLE exemption (command.rs:4964, rot-down-rose)
    bool CanRise(int index, long tick);
    TakenHits LastHits(int index);
    ReadOnlySpan<long> OpenUntilMs { get; }        // the durable take-window ends (command.rs:1831-1835, fatal-window)
    /// <summary>
    /// IsDown and CanRise take a tick, so the same body can answer differently at two ticks.
    /// </summary>
    bool IsDown(int index, long tick);             // the one down predicate (bodies-3a-demotion)
    bool IsWisp(int index);                        // the WispBrain discriminant (command.rs:2236/3156)
    RunDownRules RunDowns { get; }                 // the pure echoed verdict (schema 49; the C-4-safe direction)
    RunDamage RunDamageOf(EntityId body);          // the dealt write — teammates.md's left half, client (26, §2.2)
    ActionState Actions(int index, long tick);     // a fingerprint changes exactly on state edges (schema 20)
    ReadOnlySpan<Arrow> Arrows { get; }        // ascending slot order (=id order) — the wrapper's read (combat-polish-5 §5.1 triple order)
    DamageType AttunementOf(int index, long tick);   // the SHARED seam, live OR echoed — ranges.md's write (sim-19-19b Q(d))
    ReadOnlySpan<bool> Reviving { get; }
    ReadOnlySpan<bool> ReviveChannel { get; }
    EntityId ReviveTargetOf(int index);
    ReadOnlySpan<long> GraceUntilTick { get; }
    long LastWipeTick { get; }
    long Wipes { get; }
    long Revives { get; }
}

/// <summary>The herd: its plan, each cow's pose and body radius, and the pets.</summary>
public interface IHerdView
{
    HerdPlan Plan { get; }
    int Count { get; }
    HPose Pose(int cow, long tick);
    int BodyRadiusMm(int cow);
    CowPet Pet(int cow);
    ReadOnlySpan<CowPet> Pets { get; }
    long Changes { get; }
}

/// <summary>The villager bodies of a zone.</summary>
public interface IVillagersView
{
    Calrivan.World.Village.VillageBodies In(ZoneData zone);
}

/// <summary>Dungeon find/picked marks (dungeon_marks section, schema 29). Marks are physical: only the
/// dungeon's chests carry ring reads; the boss + key marks stay the sim's local judgment (plan.md §002-B).
/// The port NEVER marks "sealed" — neither the ostium itself (§20.3) nor a sealed chest (§23.3/§24 — a present key
/// can be withheld), so a mirror consumer keeps its sealed probe.</summary>
public interface ILootPartsSection : ICharacterSection
{
    ReadOnlySpan<uint> Parts { get; }                                 // LootParts order (boss, keyroom(f), keyrest(f), chests 1..7)
    PartMark Mark(EntityId entity, uint part);
}

/// <summary>Loot piles and chests, with per-player eligibility, claim and open state.</summary>
public interface ILootView
{
    ReadOnlySpan<LootPile> Piles { get; }                           // schema 27, by body response
    ReadOnlySpan<LootChest> Chests { get; }
    bool Eligible(uint chest, EntityId player);                     // the shared at-begin snapshot, not echoed
    bool Claimed(uint boss, EntityId player);
    bool IsOpen(uint chest, EntityId player);                       // locked one-make window → markers orange for everyone (PO 2026-07-02)
    uint Place { get; }                                             // the shared loot place (keyless mint; eid.rs:175's shape)
}

/// <summary>Market page data: def table, orders and each owner's box.</summary>
public interface IMarketView
{
    MarketDef Def(uint market);                                // row or null; market = the npc's NAME hash (REDO-D)
    /// <summary>
    /// C# requires out parameters to be set before returning, so npc and market are assigned even
    /// when this returns false.
    /// </summary>
    bool OpenMarket(EntityId character, out EntityId npc, out MarketDef market);
    int OrderCount(uint market);
    MarketOrder OrderAt(uint market, int index);
    long BoxCoins(uint market, long owner);                    // coins-when-this-key (SigMy label, owner 0 borrow)
    int BoxLineCount(uint market, long owner);
    MarketBoxLine BoxLineAt(uint market, long owner, int index);
    byte[] Export(long tick);    // the market_orders section bytes (orders + every debtbox's lines, slot order — one cohesive block)
}

/// <summary>NPC roster page data: identity, near-talk interaction target, dialogue standing +
/// faction table (hg-sim/src/npc.rs mirror; DIRECTIVE-NPC-DIALOGUE-1 D0-D). Persistent rows
/// mirror the host's npcsOut id-indexed listing: only actual eids appear.</summary>
public interface INpcView
{
    NpcDef NpcAt(int index, uint generation);                 // row or null
    /// <summary>
    /// All three out values are assigned on every return, false included, as the language requires.
    /// </summary>
    bool OpenDialogue(EntityId character, out EntityId npc, out int node, out byte seq);  // nearest talkable & conversation-free
    int Standing(EntityId character, Faction faction);
    DialogueDef TreeOf(NpcDef npc);                            // fresh (G9-A) — never store the ref beyond one use
    /// <summary>
    /// Leaving out facts passes default(DialogueFacts); `in` hands the argument over by read-only
    /// reference.
    /// </summary>
    bool Holds(EntityId character, DialogueCondition when, in DialogueFacts facts = default);  // byte-for-byte eval_when (NPC-7 facts-2)
}

/// <summary>Personal quest-log data (hg-quests.md): quest def table, per-character
/// (status step counters) + flags, objective verification — all transient, all read per-viewer.
/// Sim-private, no dirty gate (C-3 discipline: mirror-adjacent (live bags)).</summary>
public interface IQuestView
{
    IReadOnlyList<QuestDef> Defs { get; }                          // ordinal-ordered; replaces QuestSlate.Defs() (q9)
    int IndexOf(uint hash);                                        // -1 when absent
    /// <summary>
    /// step is an out parameter written on every call; read it together with the returned status.
    /// </summary>
    QuestStatus Status(EntityId character, int quest, out int step);
    int Counter(EntityId character, int quest, int objective);
    /// <summary>
    /// A ulong holds 64 bits, so flag positions run from bit 0 to bit 63.
    /// </summary>
    ulong Flags(EntityId character);                               // the whole character flag bag (handover: PIG_FREE bit 0, …)
    /// <summary>
    /// The caller passes the inventory view, so item checks follow whichever bags view is given.
    /// The same holds for BoardState.
    /// </summary>
    bool ReadyToTurnIn(EntityId character, int quest, IInventoryView bags);
    bool CanAccept(EntityId character, int quest);                 // availability gate excludes "already Active"; eligible() includes it
    IReadOnlyList<NoticeBoardDef> Boards { get; }                   // ordinal-ordered (Quests.cs:353) — Defs-adjacent, world-static, no dirty gate
    int BoardIndexOf(uint hash);                                    // index_of_board id match (Quests.cs:354-357), -1 when absent
    int BoardRequestOf(int quest, out int request);                 // the (board, request) pair of an 86-- board row (Quests.cs:118; -1 boards have pairs)
    long WorldTime(long tick);                                      // now tick → world clock tick (worldclock-2) — the UI's refresh countdown input
    int RestedPercent(EntityId character, int board, long tick);   // multiplier100 at now (board-chrome-1c §5: banner + elapsed-saving inputs)
    BoardRequestState BoardState(EntityId character, int board, int request, long tick, IInventoryView bags);  // one row's viewer verdict
    ReadOnlySpan<QuestHoldSite> HoldPoolsWanted { get; }          // q10a — the host mirror's add-once set
}

/// <summary>Stairs unlock mirror: the ways, the vote and the rise clock.</summary>
public interface IStairsView
{
    bool Set { get; }                                              // StairsSet && zone.Ways.Length >= 2
    ObjectivePoint Stair(int k);                                   // IslandStairWayPos — WAY_RELAY/2000 + Robot.X, Y
    int RadiusMm { get; }                                          // UnlockRadiusMm
    int Unmodified { get; }                                        // WAY_UNLOCK (4000; the SSF/G3-C pin)
    long RiseTick { get; }                                         // echoed rise tick — the quarter reading before one clock
    int RiseTicks { get; }                                         // TICKS_PER_SECOND (GameConfig.cs:71; the plugin's 1.15/Sim.MsPerTick retired)
    bool Risen { get; }                                            // the sim's own flip; fires exactly once
    long FirstVoteTick { get; }                                    // the first-vote gate (a lone stepper / untouched post never arms)
    int PullTicks { get; }                                         // STAIR_PULL_SECONDS at the member count (2 → 10s)
    long PullTick { get; }                                         // the cross-map decision deadline
    /// <summary>
    /// Leader and Chosen both use -1 for none; check for it before passing either to Stair or
    /// Votes.
    /// </summary>
    int Leader { get; }                                            // the way WITH votes (-1 none — Game.cs:313)
    int Chosen { get; }                                            // the committed way (-1 undecided — field or age-out)
    long ChosenTick { get; }                                       // WAY_UNLOCK_SECONDS (14) restarts here (Game.cs:1393)
    int Votes(int k);                                              // every call a cross-frame read of the loser walk-away (unlock2 §2(c))
    ReadOnlySpan<StairVoter> Voters { get; }                       // (player index, committed way ; -1 none) slot order, committers only — the reader sub-page's two lines
}

/// <summary>Trade window state per character: stage, partner, revision, confirmation and the offered lines.</summary>
public interface ITradeView
{
    TradeStage Stage(EntityId character, out EntityId partner);
    ushort Revision(EntityId character);
    bool Confirmed(EntityId character);
    long OfferCoins(EntityId character);
    int OfferCount(EntityId character);
    TradeLine OfferLine(EntityId character, int index);
    bool Limited(EntityId character);            // side recorded a window-refused action
}

/// <summary>Sim-owned combat feel constants (schema 22). The role-stage item values are NULL until
/// gear-combat-roles plan-3 (51d17a4) retired the fallbacks; schema 72 closed the thornweald blank.
/// The C4 fixed-point retirement audit: one clamp in the block wrapper, four monster times in Brain.</summary>
public interface ITuningView
{
    CombatTuning Tuning { get; }
}

/// <summary>Vendor page data: def table, per-character buyback rows (dirty
/// BuybackChange), per-vendor stock counts + economy flags (no dirty gate — no periodic restock
/// tick, so a miss re-read is never wrong). Client port per reactive-sim-1 §M2.</summary>
public interface IVendorView
{
    VendorDef Def(uint vendor);                                    // row or null; vendor = the npc's ID hash (V8)
    bool OpenVendor(EntityId character, out EntityId npc, out VendorDef vendor);
    /// <summary>
    /// The return is int, so ~0u (4294967295) reads here as -1. Test for -1 before treating the
    /// value as a stock count.
    /// </summary>
    int Left(VendorDef vendor, int line);                          // ~0u unlimited, else stock
    int BuybackCount(EntityId character);
    ItemStack BuybackAt(EntityId character, int index, out long price);
    bool SwitchedOff(EconomySwitch kind);
}

/// <summary>Village page data: def table, per-village mirror fields (villages.rs
/// fields + the brazier x2 residual). villager_hop lands with #55. Sim-private.</summary>
public interface IVillageView
{
    IReadOnlyList<VillageDef> Defs { get; }                        // ordinal-ordered: .Log IS the codec
    int IndexOf(uint hash);                                        // -1 when absent
    bool Active(int village);                                      // state != Untouched
    VillageState State(int village);                               // the closed triple
    long LitUntilTick(int village);                                // 0 ⇔ !Lit && !BeaconLit
    int KilnsLit(int village);
    /// <summary>
    /// Worked: village index 2 reads as 3. Check for 0 first, then subtract 1 to get the index.
    /// </summary>
    int BrandOf(EntityId character);                               // ≎ index + 1, 0 none (the .village mask)
}

/// <summary>The current zone.</summary>
public interface IZoneView
{
    ZoneData Zone { get; }
}
