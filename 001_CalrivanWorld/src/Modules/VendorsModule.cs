/*
 * Adds vendor trading to the simulation: a content check over the def pack, a vendor def type, a
 * table with its view, six commands, three systems and a save section. Each deal command is
 * checked in layers: Customer tests the body, the open window and the economy switch, then the
 * command tests its own gates, then its coin and item sub-commands are dry-run through ctx.Check.
 * The matching Execute repeats the same lookups and issues those sub-commands without testing them
 * again. Window state is per player row in VendorTable, and events gathered in its Journal go out
 * during Publish.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Vendor NPCs: opening a window on a vendor, buying its stock, selling items to it and buying them back, with host-only switches that turn trading off. The per-player window, stock limits and sell-back lists live in <see cref="VendorTable"/>, which the <see cref="IVendorView"/> seam exposes to the host.
/// </summary>
internal sealed class VendorsModule : IModule
{
 public const string Id = "vendors";

 private readonly VendorTable _t = new();

 public ModuleManifest Manifest { get; } = new(Id, 1, new[]
 {
  "bodies",
  "combat",
  "inventory",
  "npcs",
  "quests",
  "tuning",
  "wallet"
 });

 /// <summary>
 /// Throws SimFormatException at the first broken rule. The vendor ids are gathered in the stock
 /// loop, so the NPC check must run after that loop.
 /// </summary>
 internal static void CheckDefs(DefDb defs)
 {
  HgContent.CheckType<VendorDef>(defs, Id, "vendor", d => d.Hash);

  // When two loadout defs share an Id, the later one replaces the earlier in this lookup.
  var loadout = new SortedDictionary<string, ItemDef>(StringComparer.Ordinal);
  foreach (var d in defs.All<ItemDef>("loadout")) loadout[d.Id] = d;

  var vendorIds = new SortedSet<string>(StringComparer.Ordinal);

  var quests = new SortedSet<string>(StringComparer.Ordinal);
  foreach (var d in defs.All<QuestDef>("quests")) quests.Add(d.Id);

  // Every stock line names an item that exists and is for trade; the key never sells. Each vendor buys back for less than it sells, so buying and selling back never pays out.
  foreach (var d in defs.All<VendorDef>(Id))
  {
   vendorIds.Add(d.Id);
   foreach (var s in d.Stock)
   {
    if (!loadout.TryGetValue(s.ItemId, out var item))
     throw new SimFormatException($"content: vendor '{d.Id}' sells unknown item '{s.ItemId}'");
    if (item.Kind == ItemKind.Key)
     throw new SimFormatException($"content: vendor '{d.Id}' sells the quest key '{s.ItemId}'");
    // Only sellable items are tested, because others can never be sold back. For example, if
    // SellPrice gives 40 for one unit and the stock price is 40, the pack is rejected; the price
    // must be strictly higher.
    if (item.Sellable && d.SellPrice(item.BaseValue, 1) >= s.Price)
     throw new SimFormatException(
      $"content: vendor '{d.Id}' buys '{s.ItemId}' back for as much as it sells it ({s.Price})");
   }
  }
  // Gates name known quests, and an NPC cannot name a vendor no def carries.
  foreach (var d in defs.All<VendorDef>(Id))
   foreach (var s in d.Stock)
    if (s.Requires is { } q && !quests.Contains(q))
     throw new SimFormatException($"content: vendor '{d.Id}' gates '{s.ItemId}' on unknown quest '{q}'");
  foreach (var d in defs.All<NpcDef>("npcs"))
   if (d.Vendor is { } v && !vendorIds.Contains(v))
    throw new SimFormatException($"content: npc '{d.Id}' names unknown vendor '{v}'");
 }

 public void Build(IModuleBuilder b)
 {
  b.DefType<VendorDef>("vendor", VendorDef.Parse);
  // The table gets the def pack before it is registered, so the vendor rows used by VendorOf,
  // Customer and Restock are rows of b.Defs.
  _t.SetDefs(b.Defs);
  b.Table(_t);
  b.View<IVendorView, VendorTable>(_t);

  // Each command has a writer and a reader, and they must handle the fields in the same order, or
  // a saved or sent command decodes wrongly.
  b.Command<VendorOpenCommand>("hg.vendor-open", ValidateOpen, ExecuteOpen,
   (w, c) => w.WriteEntity(c.Npc),
   (ref SimReader r) => new VendorOpenCommand(r.ReadEntity()));
  b.Command<VendorBuyCommand>("hg.vendor-buy", ValidateBuy, ExecuteBuy,
   (w, c) =>
   {
    w.WriteEntity(c.Npc);
    w.WriteUInt32(c.Item);
    w.WriteUInt16(c.Count);
   },
   (ref SimReader r) => new VendorBuyCommand(r.ReadEntity(), r.ReadUInt32(), r.ReadUInt16()));
  b.Command<VendorSellCommand>("hg.vendor-sell", ValidateSell, ExecuteSell,
   (w, c) =>
   {
    w.WriteEntity(c.Npc);
    w.WriteByte(c.Slot);
    w.WriteInt64(c.ItemId);
    w.WriteUInt16(c.Count);
   },
   (ref SimReader r) => new VendorSellCommand(r.ReadEntity(), r.ReadByte(), r.ReadInt64(), r.ReadUInt16()));
  b.Command<VendorBuybackCommand>("hg.vendor-buyback", ValidateBuyback, ExecuteBuyback,
   (w, c) =>
   {
    w.WriteEntity(c.Npc);
    w.WriteByte(c.Index);
    w.WriteUInt32(c.Def);
   },
   (ref SimReader r) => new VendorBuybackCommand(r.ReadEntity(), r.ReadByte(), r.ReadUInt32()));
  // The close command has no fields, so nothing is written and the reader builds an empty command.
  b.Command<VendorCloseCommand>("hg.vendor-close", ValidateClose, ExecuteClose,
   (w, c) => { },
   (ref SimReader r) => new VendorCloseCommand());
  // Kind goes over the wire as a byte and is cast back on read. An out-of-range byte still decodes
  // and is rejected later by ValidateSwitch.
  b.Command<SetEconomySwitchCommand>("hg.economy-switch", ValidateSwitch, ExecuteSwitch,
   (w, c) =>
   {
    w.WriteByte((byte)c.Kind);
    w.WriteBool(c.Off);
   },
   (ref SimReader r) => new SetEconomySwitchCommand((EconomySwitch)r.ReadByte(), r.ReadBool()));

  // Update runs after the character import and body integration steps, so the reach checks see
  // this tick's bodies.
  b.System("update", Phase.Update, Update).Reads<IBodyView>().Reads<IHealthView>()
   .Writes<VendorTable>().After("combat/import-character").After("bodies/integrate");
  b.System("restock", Phase.PostPhysics, Restock).Writes<VendorTable>();
  b.System("publish", Phase.Publish, Publish).Writes<VendorTable>();
  // Read is passed the stored version as v, and VendorTable.Read handles it; the migration list is
  // empty.
  b.SaveSection(2, Write, Read, Array.Empty<SaveMigration>());
 }

 private void Write(SimWriter w) => _t.Write(w);

 private void Read(ref SimReader r, int v) => _t.Read(ref r, v);

 /// <summary>The def-pack row of the vendor this NPC sells at, or -1 if it sells nothing.</summary>
 private int VendorOf(INpcView npcs, EntityId npc)
 {
  // A null NPC or an NPC with no Vendor gives -1. Otherwise the result is whatever IndexOf returns
  // for the hashed vendor id.
  var d = npcs.NpcAt((int)npc.Index, npc.Generation);
  return d?.Vendor is { } h ? _t.IndexOf(ContentId.Hash(h)) : -1;
 }

 /// <summary>Opens a window on a vendor NPC in talking range. A player browsing another vendor has that window closed first.</summary>
 private CommandResult ValidateOpen(CommandReadContext ctx, VendorOpenCommand c)
 {
  var bodies = ctx.View<IBodyView>();
  if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
  if (VendorOf(ctx.View<INpcView>(), c.Npc) < 0) return CommandResult.Reject("vendor.not-vendor");
  // The squared distance is compared with 16000000, which is a distance of 4000 units.
  if (BodyRange.DistSq(bodies, (int)me.Index, (int)c.Npc.Index) > 16000000L)
   return CommandResult.Reject("vendor.out-of-range");
  // A downed player cannot open a window and gets npc.busy.
  return ctx.View<IHealthView>().IsDown((int)me.Index, ctx.Tick) ? CommandResult.Reject("npc.busy") : CommandResult.Accept;
 }

 private void ExecuteOpen(CommandContext ctx, VendorOpenCommand c)
 {
  ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
  var row = _t.Ensure(me, c.Player);
  // Reopening the same NPC skips Close, so that window's state stays as it is.
  if (_t.OpenVendorCol[row] != 0 && _t.OpenNpc[row] != c.Npc) _t.Close(row);
  var d = VendorOf(ctx.View<INpcView>(), c.Npc);
  _t.OpenNpc[row] = c.Npc;
  // The row is stored plus one, so 0 means no window. Vendor row 0 is stored as 1, and Customer
  // takes the one away again.
  _t.OpenVendorCol[row] = d + 1;
  _t.Journal.Add(new VendorChangedEvent(c.Player, c.Npc, _t.Defs[d].Hash));
 }

 private static CommandResult ValidateClose(CommandReadContext ctx, VendorCloseCommand c) =>
  ctx.View<IBodyView>().TryGetPlayer(c.Player, out _) ? CommandResult.Accept : CommandResult.Reject("body.not-joined");

 private void ExecuteClose(CommandContext ctx, VendorCloseCommand c)
 {
  ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
  // Has also checks the generation, so a row left by an earlier entity with the same index is not
  // closed.
  var row = (int)me.Index;
  if (_t.Has(row, me.Generation) && _t.OpenVendorCol[row] != 0) _t.Close(row);
 }

 /// <summary>What a deal command checks before its own gates: the body has a handle, the window is open on this NPC, and the switch of that kind is on.</summary>
 private string? Customer(CommandReadContext ctx, int player, EntityId npc, EconomySwitch kind,
  out EntityId me, out int v)
 {
  v = -1;
  if (!ctx.View<IBodyView>().TryGetPlayer(player, out me)) return "body.not-joined";
  var row = (int)me.Index;
  if (!_t.Has(row, me.Generation) || _t.OpenVendorCol[row] == 0 || _t.OpenNpc[row] != npc)
   return "vendor.not-open";
  v = _t.OpenVendorCol[row] - 1;
  // Buy and buyback both pass VendorBuy, so one switch turns off both.
  return _t.Off[(int)kind] ? "vendor.switched-off" : null;
 }

 /// <summary>
 /// A buy is a coin take followed by an item grant, both checked through the batch after the stock gates.
 /// </summary>
 private CommandResult ValidateBuy(CommandReadContext ctx, VendorBuyCommand c)
 {
  if (Customer(ctx, c.Player, c.Npc, EconomySwitch.VendorBuy, out var me, out var v) is { } skip)
   return CommandResult.Reject(skip);
  var def = _t.Defs[v];
  var si = def.IndexOf(c.Item);
  if (si < 0) return CommandResult.Reject("vendor.foreign-stock");
  if (!def.Stock[si].OpenTo(ctx.View<IQuestView>(), me)) return CommandResult.Reject("vendor.stock-locked");
  if (ctx.View<IInventoryView>().Def(c.Item) is not { } item)
   return CommandResult.Reject("inventory.unknown-item");
  // For example, with StackMax 20, counts 1 to 20 pass and 0 or 21 fail.
  if (c.Count < 1 || c.Count > item.StackMax) return CommandResult.Reject("vendor.bad-count");
  // A Limit of 0 means unlimited. With 3 left in a limited line, a count of 5 is rejected.
  if (def.Stock[si].Limit != 0 && _t.LeftCol[v][si] < c.Count) return CommandResult.Reject("vendor.out-of-stock");
  // The cast to long comes before the multiply, so price times count is worked out in 64 bits.
  var spend = ctx.Check(new CoinsTakeCommand(me, (long)def.Stock[si].Price * c.Count, CoinReason.VendorBuy, c.Item));
  if (!spend.Ok) return spend;
  // The grant is checked only after the coin take passes, so a buy fails unless both would
  // succeed.
  return ctx.Check(new GrantItemCommand(me, c.Item, c.Count, ItemSource.Vendor, def.Hash));
 }

 private void ExecuteBuy(CommandContext ctx, VendorBuyCommand c)
 {
  ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
  var v = _t.OpenVendorCol[(int)me.Index] - 1;
  var def = _t.Defs[v];
  var si = def.IndexOf(c.Item);
  ctx.Issue(new CoinsTakeCommand(me, (long)def.Stock[si].Price * c.Count, CoinReason.VendorBuy, c.Item));
  ctx.Issue(new GrantItemCommand(me, c.Item, c.Count, ItemSource.Vendor, def.Hash));
  // Limited stock drops by the count and the vendor is marked changed. Unlimited stock only adds
  // an event for this player.
  if (def.Stock[si].Limit != 0)
  {
   _t.LeftCol[v][si] -= c.Count;
   _t.Changed(v);
  }
  else _t.Journal.Add(new VendorChangedEvent(c.Player, c.Npc, def.Hash));
 }

 private CommandResult ValidateSell(CommandReadContext ctx, VendorSellCommand c)
 {
  if (Customer(ctx, c.Player, c.Npc, EconomySwitch.VendorSell, out var me, out var v) is { } skip)
   return CommandResult.Reject(skip);
  // Slots 24 and above are rejected before the bag is read.
  if (c.Slot >= 24) return CommandResult.Reject("inventory.foreign-slot");
  var inv = ctx.View<IInventoryView>();
  var stack = inv.At(me, c.Slot);
  if (stack.IsEmpty) return CommandResult.Reject("inventory.empty-slot");
  // The item id must still match, so a command made against older bag contents is rejected.
  if (stack.ItemId != c.ItemId) return CommandResult.Reject("inventory.stale-item");
  if (c.Count < 1 || c.Count > stack.Count) return CommandResult.Reject("vendor.bad-count");
  if (inv.Def(stack.Def) is not { Sellable: true } item) return CommandResult.Reject("vendor.not-sellable");
  var coins = _t.Defs[v].SellPrice(item.BaseValue, c.Count);
  // A sale whose SellPrice for this count is below 1 is rejected rather than paying nothing.
  if (coins < 1) return CommandResult.Reject("vendor.worth-too-little");
  var take = ctx.Check(new TakeBagItemCommand(me, c.Slot, stack.Def, stack.ItemId, c.Count, ItemSource.Vendor));
  return !take.Ok ? take : ctx.Check(new CoinsAddCommand(me, coins, CoinReason.VendorSell, stack.Def));
 }

 private void ExecuteSell(CommandContext ctx, VendorSellCommand c)
 {
  ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
  var row = (int)me.Index;
  var v = _t.OpenVendorCol[row] - 1;
  var inv = ctx.View<IInventoryView>();
  var stack = inv.At(me, c.Slot);
  var coins = _t.Defs[v].SellPrice(inv.Def(stack.Def).BaseValue, c.Count);
  ctx.Issue(new TakeBagItemCommand(me, c.Slot, stack.Def, stack.ItemId, c.Count, ItemSource.Vendor));
  ctx.Issue(new CoinsAddCommand(me, coins, CoinReason.VendorSell, stack.Def));
  // The copy holds only the sold count, and the coins paid are stored with it; BuybackAt later
  // returns them as the buyback price.
  _t.PushBuyback(row, stack with { Count = c.Count }, coins);
  _t.Journal.Add(new VendorChangedEvent(c.Player, c.Npc, _t.Defs[v].Hash));
 }

 private CommandResult ValidateBuyback(CommandReadContext ctx, VendorBuybackCommand c)
 {
  if (Customer(ctx, c.Player, c.Npc, EconomySwitch.VendorBuy, out var me, out _) is { } skip)
   return CommandResult.Reject(skip);
  var kept = _t.BuybackAt(me, c.Index, out var price);
  // Checking the def as well as the index rejects a buyback aimed at an entry that has since
  // shifted.
  if (kept.IsEmpty || kept.Def != c.Def) return CommandResult.Reject("vendor.no-buyback");
  var spend = ctx.Check(new CoinsTakeCommand(me, price, CoinReason.VendorBuyback, kept.Def));
  return !spend.Ok ? spend : ctx.Check(new RestoreBagItemCommand(me, kept, ItemSource.Vendor));
 }

 private void ExecuteBuyback(CommandContext ctx, VendorBuybackCommand c)
 {
  ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
  var row = (int)me.Index;
  var v = _t.OpenVendorCol[row] - 1;
  var kept = _t.BuybackAt(me, c.Index, out var price);
  // The entry is read into kept before it is removed, so the issued commands still carry its item
  // and price.
  _t.RemoveBuyback(row, c.Index);
  ctx.Issue(new CoinsTakeCommand(me, price, CoinReason.VendorBuyback, kept.Def));
  ctx.Issue(new RestoreBagItemCommand(me, kept, ItemSource.Vendor));
  _t.Journal.Add(new VendorChangedEvent(c.Player, c.Npc, _t.Defs[v].Hash));
 }

 /// <summary>Host only: the operator's lever. Kinds outside the four switches are rejected.</summary>
 private static CommandResult ValidateSwitch(CommandReadContext ctx, SetEconomySwitchCommand c) =>
  c.Player != 0 ? CommandResult.Reject("economy.host-only")
  : c.Kind is >= EconomySwitch.VendorBuy and <= EconomySwitch.Last ? CommandResult.Accept
  : CommandResult.Reject("vendor.bad-switch");

 /// <summary>
 /// Customer reads this flag, so a switch takes effect from the next deal it validates.
 /// </summary>
 private void ExecuteSwitch(CommandContext ctx, SetEconomySwitchCommand c) => _t.Off[(int)c.Kind] = c.Off;

 private static void Update(SystemContext ctx)
 {
  var table = ctx.Write<VendorTable>();
  var bodies = ctx.Read<IBodyView>();
  var health = ctx.Read<IHealthView>();
  var alive = ctx.Entities;
  for (var row = 0; row < table.Slots; row++)
  {
   // Generation 0 marks an unused row.
   if (table.Gen[row] == 0) continue;
   // A row whose entity is no longer alive is dropped entirely, not just closed.
   if (!alive.IsAlive(new EntityId((uint)row, table.Gen[row])))
   {
    table.Remove(row);
    continue;
   }
   // The window closes once the vendor is out of reach.
   if (table.OpenVendorCol[row] != 0
       && NpcReach.Left(alive, bodies, health, row, table.OpenNpc[row], ctx.Tick, 6000))
    table.Close(row);
  }
 }

 /// <summary>Restocks the vendors that are due and reports those whose stock changed.</summary>
 private static void Restock(SystemContext ctx)
 {
  var table = ctx.Write<VendorTable>();
  for (var v = 0; v < table.Defs.Length; v++)
   if (table.RestockAt[v] <= ctx.Tick && table.Restock(v, ctx.Tick))
    table.Changed(v);
 }

 private static void Publish(SystemContext ctx)
 {
  var table = ctx.Write<VendorTable>();
  for (var i = 0; i < table.Journal.Count; i++)
   ctx.Publish(table.Journal[i]);
  table.Journal.Clear();
 }
}
