using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Drops. Per-fight damage and guard flips accrue here while a fight lasts; at the end of every
/// tick's journal, <c>Roll</c> reads it and creates one loot pile per threshold player at the
/// corpse. The bank layer then pours the stacks in place — a bank, a pouch, or a sack, never
/// overflowing, never into another player's backpack. Looting and the attunement it carries live
/// off the sim — journal records plus row reads, which the close hook commits (§13.4.4).
/// </summary>
internal sealed class LootTable : ILootView, ILootPartsSection, ICharacterSection
{
	private int FindHelper(long group, EntityId player)
	{
		int lo = 0, hi = CampHelpers.Count - 1;

		while (lo <= hi)
		{
			// The unsigned shift keeps the midpoint right even if lo + hi wraps past int.MaxValue.
			int mid = (lo + hi) >>> 1;
			CampHelper h = CampHelpers[mid];
			int c = h.Group != group ? h.Group.CompareTo(group) : Compare(h.Player, player);

			if (c == 0)
				return mid;

			if (c < 0)
				lo = mid + 1;
			else
				hi = mid - 1;
		}

		// A miss returns the complement of the insertion point, always negative: ~0 is -1 and ~3
		// is -4, so callers test i < 0 and recover the slot with ~i.
		return ~lo;
	}

	public void AddHelper(long group, EntityId player)
	{
		int i = FindHelper(group, player);

		// An existing (group, player) row is left as it is, so repeated adds are harmless.
		if (i < 0)
			CampHelpers.Insert(~i, new CampHelper(group, player));
	}

	public int FirstHelper(long group)
	{
		// A miss yields the insertion point of (group, None); it is the group's first row only
		// when None orders before every player in that group.
		int i = FindHelper(group, EntityId.None);

		return i < 0 ? ~i : i;
	}

	private void WriteCamps(SimWriter w)
	{
		w.WriteInt32(CampHelpers.Count);

		foreach (CampHelper h in CampHelpers)
		{
			w.WriteInt64(h.Group);
			w.WriteEntity(h.Player);
		}
	}

	private void ReadCamps(ref SimReader r)
	{
		CampHelpers.Clear();

		int n = r.ReadInt32();

		if (n < 0)
			throw new SimFormatException("loot save: negative camp helper count");

		for (int i = 0; i < n; i++)
		{
			CampHelper h = new(r.ReadInt64(), r.ReadEntity());

			// Group 0 names no group, so a row with it cannot be kept.
			if (h.Group == 0)
				throw new SimFormatException("loot save: camp helper without a group");

			if (CampHelpers.Count > 0)
			{
				CampHelper last = CampHelpers[^1];

				// Strictly increasing by group then player, so duplicates fail too; FindHelper
				// relies on this order.
				if (last.Group > h.Group || (last.Group == h.Group && Compare(last.Player, h.Player) >= 0))
					throw new SimFormatException("loot save: camp helpers out of order");
			}

			CampHelpers.Add(h);
		}
	}

	private LootChest[] _chestInfos = [];

	/// <summary>Every chest still standing, in id order.</summary>
	public ReadOnlySpan<LootChest> Chests
	{
		get
		{
			// The buffer is reused across calls, so a span returned earlier shows the new contents
			// after the next read of Chests.
			if (_chestInfos.Length != ChestList.Count)
				_chestInfos = new LootChest[ChestList.Count];

			for (int i = 0; i < ChestList.Count; i++)
				_chestInfos[i] = ChestList[i].Info;

			return _chestInfos;
		}
	}

	public Chest? ChestById(uint id)
	{
		foreach (Chest c in ChestList)
		{
			if (c.Info.Id == id)
				return c;
		}

		return null;
	}

	public bool Eligible(uint chest, EntityId player) => ChestById(chest) is { } c && c.Eligible.Contains(player);

	public bool Claimed(uint boss, EntityId player) => Claims.Contains((boss, player));

	/// <summary>
	/// Open rows are few and sorted by chest and player, so a linear scan is used here.
	/// </summary>
	public bool IsOpen(uint chest, EntityId player) => OpenIndex(chest, player) >= 0;

	/// <summary>Index in <c>Open</c>, or -1. Closing is a row set — scan at player scale.</summary>
	public int OpenIndex(uint chest, EntityId player)
	{
		for (int i = 0; i < Open.Count; i++)
		{
			if (Open[i].Chest == chest && Open[i].Player == player)
				return i;
		}

		return -1;
	}

	/// <summary>Keeps <c>Claims</c> sorted by boss, then player — the save writes its head verbatim.</summary>
	public void Claim(uint boss, EntityId player)
	{
		int i = 0;

		// Equal pairs are not merged, and ReadChests rejects equal neighbours, so the pair must be
		// absent (see Claimed) before this is called.
		while (i < Claims.Count && (Claims[i].Boss < boss || (Claims[i].Boss == boss && Compare(Claims[i].Player, player) < 0)))
			i++;

		Claims.Insert(i, (boss, player));
	}

	/// <summary>Keeps <c>Open</c> sorted by chest, then player — dump order depends on it.</summary>
	public void AddOpen(uint chest, EntityId player, long closeTick)
	{
		int i = 0;

		// As with Claim, an existing (chest, player) row is not merged, and the reader rejects
		// equal neighbours.
		while (i < Open.Count && (Open[i].Chest < chest || (Open[i].Chest == chest && Compare(Open[i].Player, player) < 0)))
			i++;

		Open.Insert(i, new OpenChest { Chest = chest, Player = player, CloseTick = closeTick });
	}

	/// <summary>
	/// The chest table a breakable of this species bursts to, here. Null is null chest — the
	/// place's table has none, and breaking one is just a cleanup.
	/// </summary>
	public LootTableDef? ChestTableFor(uint species)
	{
		// Unlike TableFor, there is no unnamed fallback here, and no place means no chest table at
		// all.
		if (PlaceHash == 0)
			return null;

		foreach (LootTableDef t in _tables)
		{
			if (!t.Chest || t.MonsterHash != species)
				continue;

			if (t.PlaceHash == PlaceHash)
				return t;
		}

		return null;
	}

	private void WriteChests(SimWriter w)
	{
		w.WriteUInt32(NextChest);
		w.WriteInt32(ChestList.Count);

		foreach (Chest c in ChestList)
		{
			LootChest i = c.Info;

			w.WriteUInt32(i.Id);
			w.WriteUInt32(i.Boss);
			w.WriteEntity(i.Monster);
			w.WriteInt32(i.X);
			w.WriteInt32(i.Y);
			w.WriteUInt32(i.Party);
			w.WriteInt64(i.SpawnTick);
			w.WriteInt32(c.Eligible.Count);

			foreach (EntityId p in c.Eligible)
				w.WriteEntity(p);
		}

		w.WriteInt32(Claims.Count);

		foreach ((uint boss, EntityId player) in Claims)
		{
			w.WriteUInt32(boss);
			w.WriteEntity(player);
		}

		w.WriteInt32(Open.Count);

		foreach (OpenChest o in Open)
		{
			w.WriteUInt32(o.Chest);
			w.WriteEntity(o.Player);
			w.WriteInt64(o.CloseTick);
		}
	}

	private void ReadChests(ref SimReader r)
	{
		NextChest = r.ReadUInt32();

		if (NextChest == 0)
			throw new SimFormatException("loot save: chest ids start at 1");

		int count = r.ReadInt32();

		if (count < 0)
			throw new SimFormatException("loot save: negative chest count");

		for (int i = 0; i < count; i++)
		{
			Chest c = new()
			{
				Info = new LootChest(r.ReadUInt32(), r.ReadUInt32(), r.ReadEntity(), r.ReadInt32(), r.ReadInt32(), r.ReadUInt32(), r.ReadInt64())
			};

			// Ids must be nonzero, below NextChest and strictly rising, which also rules out
			// duplicates.
			if (c.Info.Id == 0 || (NextChest != 0 && c.Info.Id >= NextChest) || (ChestList.Count > 0 && ChestList[^1].Info.Id >= c.Info.Id))
				throw new SimFormatException("loot save: bad chest");

			int n = r.ReadInt32();

			// At most 64 eligible players per chest; the strict order check below also rejects
			// duplicates.
			if (n is < 0 or > 64)
				throw new SimFormatException("loot save: bad chest eligible count");

			for (int j = 0; j < n; j++)
			{
				EntityId e = r.ReadEntity();

				if (c.Eligible.Count > 0 && Compare(c.Eligible[^1], e) >= 0)
					throw new SimFormatException("loot save: chest eligible out of order");

				c.Eligible.Add(e);
			}

			ChestList.Add(c);
		}

		count = r.ReadInt32();

		if (count < 0)
			throw new SimFormatException("loot save: negative claim count");

		for (int i = 0; i < count; i++)
		{
			(uint boss, EntityId player) = (r.ReadUInt32(), r.ReadEntity());

			if (Claims.Count > 0 && (Claims[^1].Boss > boss || (Claims[^1].Boss == boss && Compare(Claims[^1].Player, player) >= 0)))
				throw new SimFormatException("loot save: claims out of order");

			Claims.Add((boss, player));
		}

		count = r.ReadInt32();

		if (count < 0)
			throw new SimFormatException("loot save: negative open chest count");

		for (int i = 0; i < count; i++)
		{
			OpenChest o = new()
			{
				Chest = r.ReadUInt32(),
				Player = r.ReadEntity(),
				CloseTick = r.ReadInt64()
			};

			// Chests are read before open rows, so every open row can be checked against a loaded
			// chest.
			if (ChestById(o.Chest) is null)
				throw new SimFormatException("loot save: open chest names no chest");

			if (Open.Count > 0 && (Open[^1].Chest > o.Chest || (Open[^1].Chest == o.Chest && Compare(Open[^1].Player, o.Player) >= 0)))
				throw new SimFormatException("loot save: open chests out of order");

			Open.Add(o);
		}
	}

	public ReadOnlySpan<LootPile> Piles => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(PileList);

	/// <summary>The county these piles were rolled for. Names nobody, so a book to it is no book to a player.</summary>
	public uint Place => PlaceHash;

	/// <summary>
	/// For example, a table with 6 rolls plus 3 bonus rolls gives 8, not 9.
	/// </summary>
	public int RollsOf(LootTableDef table) => IntMath.Min(table.Rolls + BonusRolls, 8);

	public void SetDefs(DefDb defs)
	{
		IReadOnlyList <LootTableDef> all = defs.All<LootTableDef>("loot");

		_tables = new LootTableDef[all.Count];

		for (int i = 0; i < _tables.Length; i++)
			_tables[i] = all[i];

		// A cold pick is one line of sorted content, and precomputed indexes are not saved state.
		Array.Sort(_tables, static (a, b) => a.Hash.CompareTo(b.Hash));

		SetParts(defs);
	}

	public LootTableDef? TableFor(uint species)
	{
		LootTableDef? fallback = null;

		foreach (LootTableDef t in _tables)
		{
			if (t.MonsterHash != species || t.Chest)
				continue;

			// When PlaceHash is 0 this matches the first unnamed row in hash order and returns at
			// once, without the fallback pass.
			if (t.PlaceHash == PlaceHash)
				return t;

			// An unnamed table standing in for every place. Keep one, and keep looking for the
			// named row — rows sort by hash, so there is no row order to be in here.
			if (t.PlaceHash == 0)
				fallback = t;
		}

		return fallback;
	}

	/// <summary>The index, or the complement of where the row would go.</summary>
	public int Find(EntityId monster, EntityId player)
	{
		int lo = 0, hi = Fights.Count - 1;

		while (lo <= hi)
		{
			int mid = (lo + hi) >>> 1;
			Contribution c = Fights[mid];
			int cmp = Compare(c.Monster, monster);

			if (cmp == 0) cmp = Compare(c.Player, player);

			if (cmp == 0) return mid;
			if (cmp < 0) lo = mid + 1;
			else hi = mid - 1;
		}

		return ~lo;
	}

	/// <summary>Sorted insert.</summary>
	public ref Contribution Entry(EntityId monster, EntityId player)
	{
		int i = Find(monster, player);

		if (i < 0)
		{
			i = ~i;
			Fights.Insert(i, new Contribution { Monster = monster, Player = player });
		}

		// The ref points into the list's backing array, so any later insert or removal on Fights
		// can move or shift the row under it; use it before touching the list again.
		return ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(Fights)[i];
	}

	/// <summary>A corpse forgets its fights when it despawns (§10.6) — stale rows would claim loot that never comes.</summary>
	public void EndFight(EntityId monster)
	{
		// Walking backwards keeps RemoveAt from shifting an unvisited row into the slot just
		// checked.
		for (int i = Fights.Count - 1; i >= 0; i--)
		{
			if (Fights[i].Monster == monster)
				Fights.RemoveAt(i);
		}
	}

	/// <summary>-1 if the pile closed since it was pointed at.</summary>
	public int PileIndex(uint pile)
	{
		for (int i = 0; i < PileList.Count; i++)
		{
			if (PileList[i].Id == pile)
				return i;
		}

		return -1;
	}

	/// <summary>
	/// Index first, then generation; every sorted list here and its save order use this ordering.
	/// </summary>
	public static int Compare(EntityId a, EntityId b) => a.Index != b.Index ? a.Index.CompareTo(b.Index) : a.Generation.CompareTo(b.Generation);

	public void Write(SimWriter w)
	{
		w.WriteUInt32(PlaceHash);
		w.WriteInt32(BonusRolls);
		w.WriteUInt32(NextPile);
		w.WriteInt32(Fights.Count);

		foreach (Contribution c in Fights)
		{
			w.WriteEntity(c.Monster);
			w.WriteEntity(c.Player);
			w.WriteInt32(c.Damage);
			w.WriteByte(c.Guarded ? (byte)1 : (byte)0);
		}

		w.WriteInt32(PileList.Count);

		foreach (LootPile p in PileList)
		{
			w.WriteUInt32(p.Id);
			w.WriteEntity(p.Owner);
			w.WriteInt32(p.X);
			w.WriteInt32(p.Y);
			w.WriteUInt32(p.Def);
			w.WriteUInt16(p.Count);
			w.WriteUInt32(p.SourceDef);
			w.WriteUInt32(p.TradeParty);
			w.WriteInt64(p.TradeUntilTick);
			w.WriteInt64(p.ExpiresTick);
		}

		// The chests spawners saw die, and who may open each one.
		WriteChests(w);

		// The rare parts' attunement, one rectangle.
		WriteParts(w);

		// The buddies a player's killing blow names.
		WriteCamps(w);
	}

	public void Read(ref SimReader r, int version)
	{
		// Only version 5 is accepted here; the rare-part rows get the same bounds in ReadParts.
		SaveVersions.Check("loot", version, SaveVersion, SaveVersion);

		Fights.Clear();
		PileList.Clear();
		ChestList.Clear();
		Claims.Clear();
		Open.Clear();
		PendingRolls.Clear();
		// Cleared before the read so a section that throws cannot strand chests of the old world.
		NextChest = 1;

		PlaceHash = r.ReadUInt32();
		BonusRolls = r.ReadInt32();

		// Bonus rolls are kept within 0 to 3; RollsOf still caps the total at 8.
		if (BonusRolls is < 0 or > 3)
			throw new SimFormatException("loot save: bonus rolls out of range");

		NextPile = r.ReadUInt32();

		if (NextPile == 0)
			throw new SimFormatException("loot save: pile ids start at 1");

		int count = r.ReadInt32();

		if (count < 0)
			throw new SimFormatException("loot save: negative fight count");

		for (int i = 0; i < count; i++)
		{
			Contribution c = new()
			{
				Monster = r.ReadEntity(),
				Player = r.ReadEntity(),
				Damage = r.ReadInt32(),
				Guarded = r.ReadByte() != 0
			};

			// Sorted with no dupes — Find binary-searches this list.
			if (Fights.Count > 0)
			{
				Contribution last = Fights[^1];
				int cmp = Compare(last.Monster, c.Monster);

				if (cmp > 0 || (cmp == 0 && Compare(last.Player, c.Player) >= 0))
					throw new SimFormatException("loot save: fights out of order");
			}

			Fights.Add(c);
		}

		count = r.ReadInt32();

		if (count < 0)
			throw new SimFormatException("loot save: negative pile count");

		for (int i = 0; i < count; i++)
		{
			LootPile p = new(r.ReadUInt32(), r.ReadEntity(), r.ReadInt32(), r.ReadInt32(), r.ReadUInt32(), r.ReadUInt16(), r.ReadUInt32(), r.ReadUInt32(), r.ReadInt64(), r.ReadInt64());

			if (PileList.Count > 0 && PileList[^1].Id >= p.Id)
				throw new SimFormatException("loot save: piles out of order");

			// A pile needs a nonzero count and def, and an id below NextPile, since id 0 and
			// NextPile are never handed out.
			if (p.Count == 0 || p.Def == 0 || p.Id >= NextPile)
				throw new SimFormatException("loot save: bad pile");

			PileList.Add(p);
		}

		// These three sections must follow in the same order Write emits them.
		ReadChests(ref r);

		ReadParts(ref r, version);

		ReadCamps(ref r);
	}

	// --- rare-part attunement (binding.md §8.3) ---------------------------------------

	private uint[] _parts = [];

	/// <summary>Rare catalogue hashes, sorted — column k of every player's marks.</summary>
	public ReadOnlySpan<uint> Parts => _parts;

	/// <summary>-1 if the part is not one being counted (common, or not in the catalogue).</summary>
	public int PartIndex(uint item) => Array.BinarySearch(_parts, item) is var i && i >= 0 ? i : -1;

	private void SetParts(DefDb defs)
	{
		List<uint> rare = [];

		foreach (ItemDef d in defs.All<ItemDef>("loadout"))
		{
			if (d.Grade == MaterialGrade.Rare)
				rare.Add(d.Hash);
		}

		// The cap of 32 matches the byte count that PartsSliceParses accepts in an exported slice.
		if (rare.Count > 32)
			throw new SimFormatException($"content: {rare.Count} rare parts, at most 32");

		_parts = [.. rare];

		// A cold lookup, and the save section is in hash order by definition.
		Array.Sort(_parts);
	}

	public PartMark Mark(EntityId entity, uint part)
	{
		int i = PartIndex(part);

		// An unknown part or a player with no row reads as an empty mark, and no row is created.
		return i < 0 ? default : (PartRows.GetOr(entity, default).Marks[i]);
	}

	/// <summary>Creates the row — a part missed is a fact about the player.</summary>
	public ref PartMark MarkRef(EntityId entity, int k) => ref PartRows.Ensure(entity).Marks[k];

	// --- the character section --------------------------------------------------------

	public ushort SectionId => 19;

	ushort ICharacterSection.Version => PartsSectionVersion;

	public ushort OldestVersion => 1;

	/// <summary>U8 count, then <c>(U32 item, U16 misses, bool)</c> per non-empty mark, in column
	/// order. Nothing else: the thresholds are re-evaluated live and nobody is owed a payout.</summary>
	public const ushort PartsSectionVersion = 1;

	public const int PartEntryBytes = 4 + 2 + 1;

	public static bool PartsSliceParses(System.ReadOnlySpan<byte> bytes, ushort version) =>
		version == PartsSectionVersion && bytes.Length >= 1 && bytes[0] <= 32 && bytes.Length == 1 + bytes[0] * PartEntryBytes;

	public bool Export(EntityId e, SimWriter w)
	{
		// A new row does not exist to other players — creating one for the exporter alone would
		// make their own world differ from everyone else's by this section alone.
		if (!PartRows.TryGet(e, out PartRow row))
			return false;

		int n = 0;

		for (int k = 0; k < _parts.Length; k++)
		{
			if (!row.Marks[k].Empty)
				n++;
		}

		if (n == 0)
			return false;

		// n is at most the rare part count, 32, so it fits in the byte.
		w.WriteByte((byte)n);

		for (int k = 0; k < _parts.Length; k++)
		{
			PartMark m = row.Marks[k];

			if (m.Empty)
				continue;

			w.WriteUInt32(_parts[k]);
			w.WriteUInt16(m.Misses);
			w.WriteBool(m.Hunted);
		}

		return true;
	}

	public void ImportParts(EntityId e, ushort version, System.ReadOnlySpan<byte> bytes)
	{
		// Marks are reset before the check, so a slice that fails to parse leaves the player with
		// every mark empty rather than the old ones.
		PartRow empty = default;
		PartRows.Set(e, ref empty);

		if (!PartsSliceParses(bytes, version))
			return;

		SimReader r = new(bytes);
		int n = r.ReadByte();

		for (int i = 0; i < n; i++)
		{
			uint item = r.ReadUInt32();
			PartMark m = new() { Misses = r.ReadUInt16(), Hunted = r.ReadBool() };

			int k = PartIndex(item);

			// An item the catalogue no longer names, or one not rare — dropping the row costs
			// breath, never state (doc 07 §28.6).
			if (k >= 0)
				MarkRef(e, k) = m;
		}
	}

	private void WriteParts(SimWriter w)
	{
		int parts = _parts.Length;

		// The column count goes first so ReadParts can refuse a save made against a different rare
		// catalogue.
		w.WriteInt32(parts);
		PartRows.Write(w, (SimWriter sw, in PartRow row) =>
		{
			// Only the mark moves, so the columns go across in one inline pass.
			for (int k = 0; k < parts; k++)
			{
				sw.WriteUInt16(row.Marks[k].Misses);
				sw.WriteBool(row.Marks[k].Hunted);
			}
		});
	}

	private void ReadParts(ref SimReader r, int version)
	{
		int parts = r.ReadInt32();

		// Adding or removing a rare part in the content therefore makes earlier saves unreadable.
		if (parts != _parts.Length)
			throw new SimFormatException("loot save: rare part count differs from the content");

		PartRows.Read(ref r, version, SaveVersion, SaveVersion, (ref SimReader sr, int _) =>
		{
			PartRow row = new();

			for (int k = 0; k < parts; k++)
				row.Marks[k] = new PartMark { Misses = sr.ReadUInt16(), Hunted = sr.ReadBool() };

			return row;
		});
	}

	public int IdsUsed;

	public const int SaveVersion = 5;

	/// <summary>
	/// The place this County was loaded for — what a roll is after besides the monster: a direll's
	/// lair does not drop what its open ground does. 0 until <c>SetPlace</c> has run.
	/// </summary>
	public uint PlaceHash;

	/// <summary>Director pressure: extra rolls every threshold player gets on their next roll, capped so no pile duplicates a table.</summary>
	public int BonusRolls;

	/// <summary>Who is in each monster's group, sorted by group then player — aggro ids carry no
	/// player in their low bits, so Drops could not see the push, and a lone player pet off the
	/// fight would take loot it never chipped in for.</summary>
	public readonly List<CampHelper> CampHelpers = [];

	/// <summary>
	/// One camp's helpers. Doc 07 §32.5's invariant on the bus is that a Mirror event is always a
	/// new row, but aggro is settings — an assist sets its target and the group's alert carries it,
	/// and three pets moving in one fight arrive as three rows, none of which is the camp's close.
	/// So the helpers are kept here, which is what §32.5 asks for: a store a second event updates.
	/// </summary>
	public readonly record struct CampHelper(long Group, EntityId Player);

	/// <summary>
	/// Monsters dying during the current tick's journal replay. Their killing blow is a journal
	/// record applied in the same process, in that same order — so a condition in the journal
	/// handler that asks "are pets a fight member" can read this rather than needing a `SetCamp`
	/// push that Drops would buffer and re-emit.
	/// </summary>
	public readonly List<int> DyingNow = [];

	public sealed class Chest
	{
		public LootChest Info;

		/// <summary>Sorted by id (§1.16) — pile rolls walk this order, and its save writes it back verbatim.</summary>
		public readonly List<EntityId> Eligible = [];
	}

	/// <summary>The next chest id. Starts at 1: 0 names none, mirroring pile ids.</summary>
	public uint NextChest = 1;

	/// <summary>The chests still standing, sorted by id.</summary>
	public readonly List<Chest> ChestList = [];

	/// <summary>(boss, player), sorted by boss then player. Fresh ids are never reused, so a claim outlives its chest.</summary>
	public readonly List<(uint Boss, EntityId Player)> Claims = [];

	public struct OpenChest
	{
		public uint Chest;
		public EntityId Player;
		public long CloseTick;
	}

	public struct Contribution
	{
		public EntityId Monster;
		public EntityId Player;
		public int Damage;
		public bool Guarded;
	}

	/// <summary>Sorted by chest, then player. A row is born on open and dies on close or chest removal.</summary>
	public readonly List<OpenChest> Open = [];

	/// <summary>(boss, player), appended in journal order by Roll, consumed in order by RollChests.</summary>
	public readonly List<(uint Boss, EntityId Player)> PendingRolls = [];

	public readonly List<Obririx.Sim.Kernel.SimEvent> Journal = [];

	public readonly List<(EntityId Player, ItemStack[] Stacks)> Scratch = [];

	public uint NextPile = 1; // 0 is no pile (§1.16)

	public readonly List<Contribution> Fights = [];

	/// <summary>Sorted by id (§1.16) — its save writes it back verbatim.</summary>
	public readonly List<LootPile> PileList = [];

	private LootTableDef[] _tables = [];

	/// <summary>§10.2 item 6 — per-player rough "piece" tally for the rare set.</summary>
	public readonly Obririx.Sim.Kernel.EntityTable<PartRow> PartRows = new("loot");

	public readonly List<EntityId> Credited = [];

	public readonly List<EntityId> DropShare = [];
}
