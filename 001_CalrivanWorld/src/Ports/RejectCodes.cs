/*
 * Holds the reject codes as string constants, each written as an area, a dot, then a lowercase
 * reason. The text before the dot, not the C# member name, says which area a code belongs to, and
 * a few members sit among codes of another area. Because these are const, each value is copied
 * into calling code when it compiles, so a project that uses them must be rebuilt after a value
 * changes. Renaming a member leaves the emitted text unchanged, but editing a string changes what
 * is emitted.
 */
namespace Calrivan.World.Ports;

/// <summary>
/// The dotted reject codes a plan can emit.
/// </summary>
public static class RejectCodes
{
    /// <summary>
    /// These are the bank codes. The area is bank even where the member name, such as NotBanker,
    /// does not say so.
    /// </summary>
    public const string NotBanker = "bank.not-banker";
    public const string BankOutOfRange = "bank.out-of-range";
    public const string BankNotOpen = "bank.not-open";
    public const string BankFull = "bank.full";
    public const string BankNoExpansion = "bank.no-expansion";
    /// <summary>
    /// body.not-joined and body.already-joined name opposite states under the same area.
    /// </summary>
    public const string NotJoined = "body.not-joined";
    public const string AlreadyJoined = "body.already-joined";
    public const string OutOfMap = "body.out-of-map";
    /// <summary>
    /// This code's area is tuning, not body like the codes around it, so a match on the body prefix
    /// would not include it.
    /// </summary>
    public const string DayTimeOutOfCycle = "tuning.day-time";
    public const string SpeedCap = "body.speed-cap";
    /// <summary>
    /// Cooldown reasons appear under several areas: body here, then combat, rune and talent below.
    /// The reason text alone does not say which area a cooldown code belongs to.
    /// </summary>
    public const string DodgeCooldown = "body.dodge-cooldown";
    public const string NoEntity = "body.no-entity";
    /// <summary>
    /// The combat codes start here and are interleaved with a few body codes, such as BadLag and
    /// BadDodgeKind.
    /// </summary>
    public const string AttackCooldown = "combat.attack-cooldown";
    public const string GuardBusy = "combat.guard-busy";
    public const string WrongWeapon = "combat.wrong-weapon";
    public const string SwapCooldown = "combat.swap-cooldown";
    public const string NoStamina = "combat.no-stamina";
    /// <summary>
    /// Down and NotDown are opposites. The bare name Down means combat.down, not a general refusal.
    /// </summary>
    public const string Down = "combat.down";
    public const string NotDown = "combat.not-down";
    public const string RiseTooEarly = "combat.rise-too-early";
    /// <summary>
    /// This is a body code, although it sits among combat codes.
    /// </summary>
    public const string BadLag = "body.bad-lag";
    public const string BadAim = "combat.bad-aim";
    public const string NoHealth = "combat.no-health";
    public const string NoTestTarget = "combat.no-test-target";
    /// <summary>
    /// BadCount is the monsters code. The craft and vendor areas each have their own bad-count
    /// text, under CraftCount and VendorBadCount.
    /// </summary>
    public const string BadCount = "monsters.bad-count";
    public const string BadCamp = "monsters.bad-camp";
    public const string NoSpecies = "monsters.no-species";
    public const string UnknownSpecies = "monsters.unknown-species";
    /// <summary>
    /// TestHooksOff and BadTestHook are monsters codes, but BadDodgeKind, which follows them, is a
    /// body code.
    /// </summary>
    public const string TestHooksOff = "monsters.test-hooks-off";
    public const string BadTestHook = "monsters.bad-test-hook";
    public const string BadDodgeKind = "body.bad-dodge-kind";
    /// <summary>
    /// These are the craft codes. CraftLevel's reason is just level, the same reason text the
    /// skills and talent areas use.
    /// </summary>
    public const string NoRecipe = "craft.no-recipe";
    public const string NoStation = "craft.no-station";
    public const string CraftLevel = "craft.level";
    public const string NoInputs = "craft.no-inputs";
    public const string CraftBusy = "craft.busy";
    public const string NotCrafting = "craft.not-crafting";
    public const string ActionLocked = "craft.action-locked";
    public const string NoPatience = "craft.no-patience";
    public const string CraftCount = "craft.bad-count";
    /// <summary>
    /// The reason too-soon appears in the craft, fishing and skills areas, and only the area tells
    /// them apart.
    /// </summary>
    public const string ActTooSoon = "craft.too-soon";
    public const string BatchNotDue = "craft.not-due";
    public const string NoProperty = "craft.no-property";
    /// <summary>
    /// Descent pairs a bad- reason with a -set reason for several values: level, downs, objective,
    /// stairs, route and camp. Level, objective and camp also have a no- reason.
    /// </summary>
    public const string BadRunLevel = "descent.bad-level";
    public const string RunLevelSet = "descent.level-set";
    public const string NoRunLevel = "descent.no-level";
    public const string BadRunLives = "descent.bad-lives";
    public const string BadDownRules = "descent.bad-downs";
    public const string DownRulesSet = "descent.downs-set";
    public const string NotRunBody = "descent.not-run-body";
    public const string AlreadyRunBody = "descent.already-run-body";
    public const string BadSeat = "descent.bad-seat";
    public const string InRun = "descent.in-run";
    public const string LevelNotClear = "descent.not-clear";
    public const string LiftBusy = "descent.lift-busy";
    public const string BadObjective = "descent.bad-objective";
    public const string ObjectiveSet = "descent.objective-set";
    public const string NoObjective = "descent.no-objective";
    public const string ObjectiveDone = "descent.objective-done";
    /// <summary>
    /// These lantern and light reasons belong to descent. The entry area has its own needs-lantern
    /// code further down.
    /// </summary>
    public const string NotLight = "descent.not-light";
    public const string NoLantern = "descent.no-lantern";
    public const string LanternNotReady = "descent.lantern-not-ready";
    public const string BadStairs = "descent.bad-stairs";
    public const string StairsSet = "descent.stairs-set";
    public const string BadRoute = "descent.bad-route";
    public const string RouteSet = "descent.route-set";
    public const string CreepRunning = "descent.creep-running";
    public const string StandToVote = "descent.stand-to-vote";
    public const string NoCamp = "descent.no-camp";
    public const string NoEmbers = "descent.no-embers";
    public const string NoOffer = "descent.no-offer";
    public const string NoSlot = "descent.no-slot";
    public const string NoPot = "descent.no-pot";
    public const string BadRunCamp = "descent.bad-camp";
    public const string RunCampSet = "descent.camp-set";
    public const string NoEconomy = "descent.no-economy";
    /// <summary>
    /// BadEmberPay's text is descent.bad-pay. Here, as elsewhere, the member name and the reason
    /// text can differ.
    /// </summary>
    public const string BadEmberPay = "descent.bad-pay";
    public const string BadChipIn = "descent.bad-chip-in";
    /// <summary>
    /// Discovery uses out-of-reach, as do the dungeon and herd areas, while most other areas say
    /// out-of-range.
    /// </summary>
    public const string DiscoveryZone = "discovery.zone";
    public const string NotASecret = "discovery.not-secret";
    public const string SecretOutOfReach = "discovery.out-of-reach";
    public const string SecretFound = "discovery.found";
    /// <summary>
    /// NoDungeon's text is dungeon.none, not a reason built from the member name.
    /// </summary>
    public const string NoDungeon = "dungeon.none";
    public const string NoSuchObject = "dungeon.no-such-object";
    /// <summary>
    /// The bare name OutOfReach is the dungeon code. Other areas name theirs with a prefix.
    /// </summary>
    public const string OutOfReach = "dungeon.out-of-reach";
    public const string HasBrand = "dungeon.has-brand";
    public const string NoBrand = "dungeon.no-brand";
    public const string AlreadyLit = "dungeon.already-lit";
    public const string NotLit = "dungeon.not-lit";
    public const string PacksLeft = "dungeon.packs-left";
    /// <summary>
    /// BadSlotStep and BadTier are in the dungeon area.
    /// </summary>
    public const string BadSlotStep = "dungeon.bad-slot-step";
    public const string BadTier = "dungeon.bad-tier";
    /// <summary>
    /// These are the repair codes. NothingToRepair's text is repair.nothing.
    /// </summary>
    public const string NotSmith = "repair.not-smith";
    public const string NothingToRepair = "repair.nothing";
    public const string NotKit = "repair.not-kit";
    public const string NoRestHearth = "repair.no-hearth";
    public const string KitsSpent = "repair.kits-spent";
    public const string NoDurability = "repair.no-durability";
    public const string BadRepairTarget = "repair.bad-target";
    /// <summary>
    /// These are the wallet codes. OverCap is wallet.over-cap, which is separate from the food
    /// area's FoodCap.
    /// </summary>
    public const string BadAmount = "wallet.bad-amount";
    public const string Overdraw = "wallet.overdraw";
    public const string OverCap = "wallet.over-cap";
    /// <summary>
    /// This is one of several host-only texts, each under its own area: economy, market, npc, quest
    /// and trade.
    /// </summary>
    public const string EconomyHostOnly = "economy.host-only";
    public const string NotVendor = "vendor.not-vendor";
    public const string VendorOutOfRange = "vendor.out-of-range";
    public const string VendorNotOpen = "vendor.not-open";
    /// <summary>
    /// These are the vendor codes. VendorBadCount is vendor.bad-count, which is separate from the
    /// craft and monsters texts with the same reason.
    /// </summary>
    public const string ForeignStock = "vendor.foreign-stock";
    public const string OutOfStock = "vendor.out-of-stock";
    public const string StockLocked = "vendor.stock-locked";
    public const string VendorBadCount = "vendor.bad-count";
    public const string NotSellable = "vendor.not-sellable";
    public const string WorthTooLittle = "vendor.worth-too-little";
    public const string NoBuyback = "vendor.no-buyback";
    public const string SwitchedOff = "vendor.switched-off";
    public const string BadSwitch = "vendor.bad-switch";
    /// <summary>
    /// These are the fishing codes. ReelTooSoon's text is fishing.too-soon.
    /// </summary>
    public const string NotASpot = "fishing.not-a-spot";
    public const string SpotTired = "fishing.tired";
    public const string NotFishing = "fishing.not-fishing";
    public const string ReelTooSoon = "fishing.too-soon";
    /// <summary>
    /// NoFood's text is food.none.
    /// </summary>
    public const string NoFood = "food.none";
    public const string FoodCap = "food.cap";
    public const string FoodBusy = "food.busy";
    /// <summary>
    /// These are the herd codes, and CowOutOfReach uses out-of-reach rather than out-of-range.
    /// </summary>
    public const string NoCow = "herd.no-cow";
    public const string CowOutOfReach = "herd.out-of-reach";
    public const string CowBusy = "herd.busy";
    /// <summary>
    /// These are the market codes, running through MarketBadSave, and each member name in this
    /// block contains Market.
    /// </summary>
    public const string NotMarket = "market.not-market";
    public const string MarketOutOfRange = "market.out-of-range";
    public const string MarketNotOpen = "market.not-open";
    public const string MarketNoOwner = "market.no-owner";
    public const string MarketNotCommodity = "market.not-commodity";
    public const string MarketBadPrice = "market.bad-price";
    public const string MarketBadQty = "market.bad-qty";
    public const string MarketTooManyOrders = "market.too-many-orders";
    public const string MarketBookFull = "market.book-full";
    public const string MarketBoxFull = "market.box-full";
    public const string MarketSelfCross = "market.self-cross";
    public const string MarketNotEnoughItems = "market.not-enough-items";
    public const string MarketNoOrder = "market.no-order";
    public const string MarketBoxEmpty = "market.box-empty";
    public const string MarketHostOnly = "market.host-only";
    public const string MarketBadSave = "market.bad-save";
    /// <summary>
    /// Rotted sits between the market and board codes, but its text is in the dungeon area.
    /// </summary>
    public const string Rotted = "dungeon.rotted";
    public const string UnknownBoard = "board.unknown";
    public const string BoardOutOfRange = "board.out-of-range";
    /// <summary>
    /// NotOnBoard's text is board.not-a-request.
    /// </summary>
    public const string NotOnBoard = "board.not-a-request";
    public const string NotPosted = "board.not-posted";
    public const string DoneThisPosting = "board.done-this-posting";
    public const string NotNpc = "npc.not-npc";
    public const string NpcOutOfRange = "npc.out-of-range";
    /// <summary>
    /// NpcBusy is npc.busy. The bare name Busy further down is gear.busy.
    /// </summary>
    public const string NpcBusy = "npc.busy";
    public const string NothingToSay = "npc.nothing-to-say";
    public const string NpcsSpawned = "npc.spawned";
    public const string DialogueNotOpen = "dialogue.not-open";
    public const string ChoiceNotOffered = "dialogue.choice-not-offered";
    /// <summary>
    /// Despite its bare name, HostOnly is npc.host-only.
    /// </summary>
    public const string HostOnly = "npc.host-only";
    public const string BadFaction = "npc.bad-faction";
    /// <summary>
    /// These five are craft codes, although they follow the npc and dialogue codes.
    /// </summary>
    public const string NotRenderer = "craft.not-renderer";
    public const string RenderOutOfRange = "craft.render-out-of-range";
    public const string BadRender = "craft.bad-render";
    public const string NotHunted = "craft.not-hunted";
    public const string NoSalvage = "craft.no-salvage";
    /// <summary>
    /// This is the only code in the work area.
    /// </summary>
    public const string BadWorkKind = "work.bad-kind";
    /// <summary>
    /// These are the quest codes. GiverOutOfRange's text is quest.out-of-range.
    /// </summary>
    public const string UnknownQuest = "quest.unknown";
    public const string NotGiver = "quest.not-giver";
    public const string GiverOutOfRange = "quest.out-of-range";
    public const string QuestTaken = "quest.taken";
    public const string QuestLocked = "quest.locked";
    public const string QuestsFull = "quest.full";
    public const string QuestNotActive = "quest.not-active";
    public const string QuestNotReady = "quest.not-ready";
    public const string QuestNoPoint = "quest.no-point";
    public const string QuestsHostOnly = "quest.host-only";
    /// <summary>
    /// These are the village codes. HoldsBrand is village.has-brand, the same reason as
    /// dungeon.has-brand above, so only the area separates them.
    /// </summary>
    public const string UnknownVillage = "village.unknown";
    public const string VillageOutOfRange = "village.out-of-range";
    public const string VillageLit = "village.lit";
    public const string KilnLit = "village.kiln-lit";
    public const string NoVillageBrand = "village.no-brand";
    public const string HoldsBrand = "village.has-brand";
    public const string VillagesActive = "village.active";
    /// <summary>
    /// The login codes run through SteamDown, and the four Steam codes share a steam- reason
    /// prefix.
    /// </summary>
    public const string LoginRequired = "login.required";
    public const string BadProof = "login.bad-proof";
    public const string UnknownKey = "login.unknown-key";
    public const string KeyBanned = "login.banned";
    public const string KeyRevoked = "login.revoked";
    public const string StaleLogin = "login.stale";
    public const string Replay = "login.replay";
    public const string InviteUsed = "login.invite-used";
    public const string InviteExpired = "login.invite-expired";
    public const string WrongWorld = "login.wrong-world";
    public const string LiveElsewhere = "login.live-elsewhere";
    public const string LoginRate = "login.rate";
    public const string Maintenance = "login.maintenance";
    public const string SteamTicket = "login.steam-ticket";
    public const string SteamApp = "login.steam-app";
    public const string SteamShared = "login.steam-shared";
    public const string SteamDown = "login.steam-down";
    /// <summary>
    /// These are the character codes. Review's text is character.review, and NoCharacter's is
    /// character.unknown.
    /// </summary>
    public const string BadRecord = "character.bad-record";
    public const string RecordVersion = "character.record-version";
    public const string Review = "character.review";
    public const string Leased = "character.leased";
    public const string CharacterLimit = "character.limit";
    public const string NameTaken = "character.name-taken";
    public const string BadName = "character.bad-name";
    public const string NoCharacter = "character.unknown";
    public const string CharacterBusy = "character.busy";
    public const string StoreDown = "character.store-down";
    /// <summary>
    /// These are the inventory codes. StackOverflow is only this string and has nothing to do with
    /// the runtime's StackOverflowException.
    /// </summary>
    public const string UnknownItem = "inventory.unknown-item";
    public const string ForeignSlot = "inventory.foreign-slot";
    public const string StackOverflow = "inventory.stack-overflow";
    public const string DuplicateMove = "inventory.duplicate-move";
    public const string EmptySlot = "inventory.empty-slot";
    public const string StaleItem = "inventory.stale-item";
    public const string BagFull = "inventory.bag-full";
    public const string SlotTaken = "inventory.slot-taken";
    public const string NoItemIds = "inventory.no-ids";
    public const string BadIdBlock = "inventory.bad-id-block";
    public const string ItemLocked = "inventory.item-locked";
    /// <summary>
    /// IntentRate is inventory.intent-rate, which is separate from the party area's intent-rate
    /// code below.
    /// </summary>
    public const string IntentRate = "inventory.intent-rate";
    /// <summary>
    /// These are the gear codes, and the bare name Busy here is gear.busy.
    /// </summary>
    public const string WrongSlot = "gear.wrong-slot";
    public const string GearUnavailable = "gear.unavailable";
    public const string Busy = "gear.busy";
    /// <summary>
    /// These are the loot codes. The bare name OutOfRange means loot.out-of-range, while other
    /// areas prefix theirs.
    /// </summary>
    public const string NotYourPile = "loot.not-yours";
    public const string OutOfRange = "loot.out-of-range";
    public const string NotEligible = "loot.not-eligible";
    public const string WindowClosed = "loot.window-closed";
    public const string AlreadyClaimed = "loot.already-claimed";
    public const string NoChest = "loot.no-chest";
    public const string ChestLocked = "loot.chest-locked";

    /// <summary>
    /// These are the party codes. PartyIntentRate's text is party.intent-rate.
    /// </summary>
    public const string PartyFull = "party.full";
    public const string NotLeader = "party.not-leader";
    public const string InParty = "party.in-party";
    public const string NoInvite = "party.no-invite";
    public const string InviteRate = "party.invite-rate";
    public const string NotMember = "party.not-member";
    public const string PartyLocked = "party.locked";
    public const string NoTarget = "party.no-target";
    public const string InvitePending = "party.invite-pending";
    public const string PartyIntentRate = "party.intent-rate";

    /// <summary>
    /// These are the entry codes. InstancesBusy's text is entry.busy.
    /// </summary>
    public const string NoDoor = "entry.no-door";
    public const string TooFar = "entry.too-far";
    public const string LockedOut = "entry.locked-out";
    public const string NoReadyCheck = "entry.no-ready-check";
    public const string CheckRunning = "entry.check-running";
    public const string TierLocked = "entry.tier-locked";
    public const string InstancesBusy = "entry.busy";
    public const string HourlyCap = "entry.hourly-cap";
    public const string NeedsLantern = "entry.needs-lantern";
    public const string UnderLevel = "entry.under-level";
    public const string NeedsStory = "entry.needs-story";

    public const string ReviveBusy = "combat.revive-busy";
    public const string ReviveTarget = "combat.revive-target";
    public const string ReviveNotParty = "combat.revive-not-party";
    public const string ReviveRange = "combat.revive-range";
    public const string NoSpark = "descent.no-spark";
    public const string NoSecondWind = "descent.no-second-wind";
    public const string Wisp = "combat.wisp";

    /// <summary>
    /// These are the rune codes. NoRune's text is rune.none.
    /// </summary>
    public const string NoRune = "rune.none";
    public const string NoFocus = "rune.no-focus";
    public const string RuneCooldown = "rune.cooldown";
    public const string RuneBusy = "rune.busy";
    public const string RuneFamily = "rune.family";
    public const string RuneInFight = "rune.in-fight";
    public const string RuneSocket = "rune.socket";

    /// <summary>
    /// The gathering codes use the skills area. NodeDepleted is skills.depleted, and GatherBusy is
    /// skills.busy.
    /// </summary>
    public const string NodesSpawned = "skills.nodes-spawned";
    public const string NoNode = "skills.no-node";
    public const string NodeOutOfRange = "skills.out-of-range";
    public const string NodeDepleted = "skills.depleted";
    public const string SkillLevel = "skills.level";
    public const string NoTool = "skills.no-tool";
    public const string GatherBusy = "skills.busy";
    public const string NotGathering = "skills.not-gathering";
    public const string SwingTooSoon = "skills.too-soon";
    public const string BadSkill = "skills.bad-skill";

    /// <summary>
    /// These are the talent codes. TalentCooldown and TalentCastCooldown have separate texts:
    /// talent.cooldown and talent.cast-cooldown.
    /// </summary>
    public const string TalentUnknown = "talent.unknown";
    public const string TalentLevel = "talent.level";
    public const string TalentGate = "talent.gate";
    public const string TalentNoPoints = "talent.no-points";
    public const string TalentRank = "talent.rank";
    public const string TalentInFight = "talent.in-fight";
    public const string TalentInDungeon = "talent.in-dungeon";
    public const string TalentCooldown = "talent.cooldown";
    public const string TalentBad = "talent.bad";
    public const string TalentUnbound = "talent.unbound";
    public const string TalentCastCooldown = "talent.cast-cooldown";
    public const string TalentNoTarget = "talent.no-target";
    public const string TalentWeapon = "talent.weapon";

    /// <summary>
    /// These are the trade codes, including the trade area's own trade.host-only.
    /// </summary>
    public const string TradeNoTarget = "trade.no-target";
    public const string TradeOutOfRange = "trade.out-of-range";
    public const string TradeBusy = "trade.busy";
    public const string TradeNotAsked = "trade.not-asked";
    public const string TradeNotOpen = "trade.not-open";
    public const string TradeChanged = "trade.changed";
    public const string TradeBadOffer = "trade.bad-offer";
    public const string TradeUntradable = "trade.untradable";
    public const string TradeEmpty = "trade.empty";
    public const string TradeNewAccount = "trade.new-account";
    public const string TradeDown = "trade.down";
    public const string TradeHostOnly = "trade.host-only";

    /// <summary>
    /// These are the door codes. NoZoneDoor is door.none, which is separate from entry.no-door
    /// above.
    /// </summary>
    public const string NoZoneDoor = "door.none";
    public const string DoorTooFar = "door.too-far";
    public const string DoorMonsterNear = "door.monster-near";
    public const string DoorBusy = "door.busy";
    public const string BadTeleport = "door.bad-teleport";
}
