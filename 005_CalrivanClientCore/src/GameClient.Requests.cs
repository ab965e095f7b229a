using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using Obririx.Net;
using Obririx.Net.Action;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

public sealed partial class GameClient
{
    void ApplyEat(in MotionState s, ref ActionState a, in InputEntry e, long tick)
    {
        // Only action 9 eats. It needs a full bag picture and an argument that names a bag slot.
        if (e.ActionId != 9 || !HasBag || e.ActionArg >= BagSlots)
        {
            return;
        }
        var slot = OwnBag[(int)e.ActionArg];
        // An empty slot passes null food on to the refusal check.
        FoodDef? food = slot.Count == 0 ? null : FoodDefs.Of(slot.Def);
        if (PlayerActions.EatRefusal(ref a, tick, FoodLeft, food, s.DodgeUntil > tick) is not null)
        {
            return;
        }
        // The lock is taken and the food recorded only when no refusal came back.
        PlayerActions.LockEat(ref a, tick);
        EatingFood = food;
    }

    /// <summary>The food of the last accepted eat.</summary>
    public FoodDef? EatingFood { get; private set; }

    public ReadOnlySpan<HazardWire> Hazards => _hazards.AsSpan(0, _hazardCount);
    public int HazardUpdates { get; private set; }

    void OnHazard(in WorldObjectEntry e)
    {
        int at = FindHazard(e.Id);
        if (e.Gone)
        {
            if (at < 0)
            {
                return;
            }

            // Shifting the tail left by one closes the gap and keeps ids sorted for the binary
            // search. A removal for an id never seen is ignored.
            Array.Copy(_hazards, at + 1, _hazards, at, _hazardCount - at - 1);
            _hazardCount--;
            return;
        }

        var wire = HazardWire.ReadState(e.Id, e.State);
        if (at >= 0)
        {
            _hazards[at] = wire;
            return;
        }

        // A miss comes back as the bitwise complement of the insertion point, and ~at recovers it.
        // For example, -3 means the new hazard goes in at index 2, which keeps the array sorted by
        // id.
        at = ~at;
        if (_hazardCount == _hazards.Length)
        {
            Array.Resize(ref _hazards, _hazards.Length * 2);
        }

        // Moving the tail right one place opens a gap at the insertion point. This must follow the
        // resize so the last element has room.
        Array.Copy(_hazards, at, _hazards, at + 1, _hazardCount - at);
        _hazards[at] = wire;
        _hazardCount++;
    }

    int FindHazard(uint id)
    {
        int lo = 0, hi = _hazardCount - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            uint found = _hazards[mid].Id;
            if (found == id)
            {
                return mid;
            }

            if (found < id)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        // Returning ~lo makes every miss negative, even an insertion at 0 (which gives -1), so a
        // caller tells a hit from a miss by sign alone. With ids 3, 7, 9 and a search for 8, lo
        // ends at 2 and the result is -3.
        return ~lo;
    }

    public bool HeavyHeldNow => _havePred && (SwordHeavy.Holding(ref _act) || AxeOverhead.Holding(ref _act));

    /// <summary>
    /// A bow always counts as drawing. Other weapons need the predictor, and all but the staff also
    /// need HoldToHeavy.
    /// </summary>
    bool HoldsDraw(bool bow)
        => bow || (_havePred && (_act.Staff || (HoldToHeavy && (SwordHeavy.Sword(ref _act) || _act.TwoHanded))));

    /// <summary>The tier the next tick's predictor will call from the current hold;
    /// 0 before the predictor exists (before the first snapshot).</summary>
    public int HeavyLevelNow
        => !_havePred ? 0 : _act.TwoHanded
            ? AxeOverhead.Level(ref _act, NextTick)
            : SwordHeavy.Level(ref _act, NextTick);

    /// <summary>How many players have been held so far after dropping out of the newest snapshot.</summary>
    public long HeldBodies { get; private set; }

    /// <summary>Keeps players that were in the latest snapshot but are missing from the newest one
    /// for <see cref="HeldMs"/>, so they do not vanish at once; drops held players once their hold
    /// lapses or they show up again.</summary>
    void HoldLeftOut(ReadOnlySpan<EntityState> baseline, ushort seq, long nowMs)
    {
        ReadOnlySpan<EntityState> newest = default;
        if (!_snap.TryGet(seq, out newest))
        {
            return;
        }

        // The set holds both the newest snapshot and the baseline, so a player present in either
        // counts as still seen and is neither held anew nor kept held.
        _newestSet.Clear();
        for (int i = 0; i < newest.Length; i++)
        {
            _newestSet.Add(newest[i].Id);
        }

        for (int i = 0; i < baseline.Length; i++)
        {
            _newestSet.Add(baseline[i].Id);
        }

        // Walking backwards stops RemoveAt from skipping the element that slides into the freed
        // index. A hold ends when its time is up or when the player shows up again.
        for (int i = _held.Count - 1; i >= 0; i--)
        {
            if (_held[i].UntilMs <= nowMs || _newestSet.Contains(_held[i].Id))
            {
                _held.RemoveAt(i);
            }
        }

        ReadOnlySpan<EntityState> latest = default;
        if (!_haveLatest || !_snap.TryGet(_latest, out latest))
        {
            return;
        }

        int start = _held.Count;
        for (int i = 0; i < latest.Length; i++)
        {
            uint id = latest[i].Id;
            // A player is held only if it is in the latest snapshot, missing from both the newest
            // one and the baseline, not already held, and still has a latest record. Each is kept
            // until nowMs plus HeldMs.
            if (_newestSet.Contains(id) || HeldIndex(id) >= 0 || !TryLatest(id, out var state, out long receivedMs))
            {
                continue;
            }

            _held.Add(new Held(id, nowMs + HeldMs, state, receivedMs));
        }

        // The sort and the counter only run when something was added. Removals alone leave the
        // list in order.
        if (_held.Count == start)
        {
            return;
        }

        // This is a running total of holds started and is never lowered when a hold ends.
        HeldBodies += _held.Count - start;
        _held.Sort(static (a, b) => a.Id.CompareTo(b.Id));
    }

    int HeldIndex(uint id)
    {
        for (int i = 0; i < _held.Count; i++)
        {
            if (_held[i].Id == id)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>The held record for this id, while one is held.</summary>
    bool TryHeld(uint id, out RemoteSample sample, out long receivedMs)
    {
        int at = HeldIndex(id);
        sample = at < 0 ? default : _held[at].Sample;
        receivedMs = at < 0 ? 0 : _held[at].ReceivedMs;
        return at >= 0;
    }

    /// <summary>The held ids appended, then sorted; nothing is done when nobody is held.</summary>
    void AddHeld(List<uint> into)
    {
        if (_held.Count == 0)
        {
            return;
        }

        foreach (var held in _held)
        {
            into.Add(held.Id);
        }

        // This sorts the whole list, including ids the caller put in earlier, not just the
        // appended ones.
        into.Sort();
    }

    public ReadOnlySpan<CowPet> CowPets => _cowPets;
    public int CowUpdates { get; private set; }

    /// <summary>The slot of a cow petted by the player with <paramref name="index"/> that still
    /// shows the pet at <paramref name="clockMs"/>, or -1 when none does.</summary>
    public int ScratchingCow(uint index, long clockMs)
    {
        for (int slot = 0; slot < _cowPets.Length; slot++)
        {
            // The first matching slot wins.
            if (_cowPets[slot].By.Index == index && _cowPets[slot].PettedAt(clockMs))
            {
                return slot;
            }
        }

        return -1;
    }

    void OnCow(in WorldObjectEntry e)
    {
        CowUpdates++;
        int slot = (int)e.Id;
        // Entity ids index the array directly, so an id past the end grows it to id + 1 and fills
        // the new slots with CowPet.None. With length 2 and id 5, the array becomes 6 long and
        // slots 2 to 5 read as no pet.
        if (slot >= _cowPets.Length)
        {
            int from = _cowPets.Length;
            Array.Resize(ref _cowPets, slot + 1);
            Array.Fill(_cowPets, CowPet.None, from, _cowPets.Length - from);
        }

        // A departure resets the slot instead of shrinking the array, so slot numbers stay tied to
        // ids.
        _cowPets[slot] = e.Gone ? CowPet.None : CowWire.ReadState(e.Id, e.State).Pet;
    }

    void SendInputs(long nowMs)
    {
        bool reconciled = _pred.ReconciledAck >= 0;
        int due = _sched.EntriesToSend;  // due as of *this* tick, before it is marked sent
        // 0xFFFF is sent while no snapshot has arrived. The ack is cast to ushort even when
        // negative (-1 becomes 0xFFFF), and the reconciled flag tells whether it carries meaning.
        int written = _inputs.WritePacket(_out, _haveLatest ? _latest : (ushort)0xFFFF,
            (ushort)_pred.ReconciledAck, reconciled, due, _scratch);
        if (written == 0)
        {
            return;
        }

        // The entries are marked sent only after a packet was written. An empty write leaves the
        // schedule untouched, so the entries stay due next tick.
        _sched.Sent(nowMs, due);
        _send(_out.AsSpan(0, written));
        Stats.PacketsSent++;
        Stats.BytesSent += written;
    }

    public uint InspectedId { get; private set; }
    public byte InspectedGen { get; private set; }
    public bool InspectedFound { get; private set; }
    public int InspectedLevel { get; private set; }
    public ushort InspectedSeq { get; private set; }

    /// <summary>Ask the server who <paramref name="id"/>/<paramref name="gen"/> is. The reply
    /// (<see cref="InspectedFound"/>/<see cref="Inspected"/>) is matched by the echoed
    /// sequence, so a second inspection cannot be confused with the first or with a bag change.</summary>
    public ushort Inspect(uint id, byte gen)
    {
        if (!Welcomed)
        {
            return 0;
        }

        return _inspect.Send(new InspectRequestPacket { Seq = _inspect.Next(), Id = id, Gen = gen }, _sendReliable);
    }

    /// <summary>Inspect by bare id; the generation comes from the newest look of that entity.</summary>
    public ushort Inspect(uint id)
        => _looks.TryGetValue(id, out var look) ? Inspect(id, look.Gen) : (ushort)0;

    void OnInspect(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data);
        // Skips the leading type byte.
        r.U8();
        var p = InspectPacket.Read(ref r);
        // Clearing before filling makes slots missing from the reply read empty rather than keep
        // an earlier inspection's items.
        Array.Clear(Inspected);
        foreach (ItemSlotEntry e in p.Slots)
        {
            Inspected[e.Slot] = e;
        }

        (InspectedId, InspectedGen, InspectedFound, InspectedLevel, InspectedSeq)
            = (p.Id, p.Gen, p.Found, p.Level, p.Seq);
    }

    public int Transfers { get; private set; }
    public InstanceTransferPacket? LastTransfer { get; private set; }

    /// <summary>True while this client is in an instance rather than the overworld.</summary>
    public bool InInstance { get; private set; }

    /// <summary>The tick at which this client's instance is scheduled to empty, or 0 while no
    /// countdown is known.</summary>
    public long LeaveAtTick { get; private set; }

    /// <summary>Milliseconds until this client's instance empties out (0 once it has), or -1 while
    /// no countdown is known; counted as 60 s from the moment this client noticed it.</summary>
    public int LeaveInMs(long nowMs)
        => _leaveFromMs is < 0 || LeaveAtTick is 0L
            ? -1
            : (int)Math.Clamp(60000L - (nowMs - _leaveFromMs), 0, 60000L);
    /// <summary>How many queued countdowns were cancelled.</summary>
    public int CountdownsCancelled { get; private set; }

    public ZoneData Zone => _zone;
    public uint ZoneId { get; private set; }
    public byte ZoneTier { get; private set; }

    void OnInstanceTransfer(ReadOnlySpan<byte> data, long nowMs)
    {
        // Skips the leading type byte.
        var r = new WireReader(data[1..]);
        var p = InstanceTransferPacket.Read(ref r);
        LastTransfer = p;
        // Every transfer packet rewrites the countdown. A queued arrangement starts it at local
        // receipt time, and any other op clears it. LeaveInMs counts 60 s from that receipt:
        // noticed at 10000 ms, it shows 45000 ms left at 25000 ms and clamps to 0 from 70000 ms.
        LeaveAtTick = p.Op == TransferOp.ArrangementQueued ? p.AtTick : 0;
        _leaveFromMs = p.Op == TransferOp.ArrangementQueued ? nowMs : -1;
        if (p.Op == TransferOp.ArrangementCancelled)
        {
            CountdownsCancelled++;
        }
        // Only Instance and Overworld move the client. Countdown ops stop here.
        if (p.Op is not (TransferOp.Instance or TransferOp.Overworld))
        {
            return;
        }

        Transfers++;
        InInstance = p.Op == TransferOp.Instance;
        ZoneId = InInstance ? p.Zone : 0;
        ZoneTier = InInstance ? p.Tier : (byte)0;
        // The run level must be kept before the zone is picked, since the choice reads RunLevel.
        KeepRunLevel(in p);
        // Inside an instance, the zone comes from the run-zone lookup while a run level is set,
        // and otherwise from the lookup by zone id. A missing delegate or a null result falls back
        // to ZoneData.Empty.
        _zone = (InInstance
            ? RunLevel is { } lvl ? _cfg.RunZoneFor?.Invoke(lvl) : _cfg.ZoneFor?.Invoke(p.Zone)
            : _cfg.Zone) ?? ZoneData.Empty;
        // The reset runs last and clears Welcomed, so every send guarded by it returns 0 until the
        // next welcome.
        ResetForTransfer();
    }

    /// <summary>Ask to leave this client's instance through portal <paramref name="portal"/>
    /// (0 accepts the instance's only available exit); the answer arrives as a transfer.
    /// Returns the echoed sequence, or 0 while unwelcome.</summary>
    public int LeaveInstance(uint portal = 0)
    {
        if (!Welcomed)
        {
            return 0;
        }

        // Pre-incrementing makes the first sequence 1, so 0 stays free to mean nothing was sent.
        var entry = new EntryIntentPacket { Seq = ++_entrySeq, Op = EntryOp.Leave, Door = portal };
        int n = entry.Write(_entryOut);
        _sendReliable(_entryOut.AsSpan(0, n));
        return entry.Seq;
    }

    void ResetForTransfer()
    {
        // Everything tied to the old zone is dropped here, including snapshots, prediction, held
        // players, piles, chests and open panels.
        Welcomed = false;
        _logStatsKnown = _logCoinsKnown = false;
        _snap.Clear();
        _haveLatest = false;
        _held.Clear();
        _lossSeq = -1;
        _havePred = false;
        _pred.Reset();
        _smooth.Clear();
        _padCandidatesN = _monstersN = 0; _padTarget.Clear(); _padLit = null; _chests.Clear(); _piles.Clear();
        _lastFrameMs = _nextTickMs = -1;
        _pendActions = _pendActionId = _pendActionArg = 0;
        _heldCastUntil = _heldRollUntil = _heldAttackUntil = 0;
        Dialogue = null; Vendor = null;
        Bank = null; Trade = null;
        ResetSkills();
        _drawHeld = false;
        _clock.ResetOffset();
        _looks.Clear();
        _species.Clear();
        _arrowCount = _releaseCount = 0;
        _impactCount = 0;
        ClearWorldObjects();
        _combatCount = _combatHead = 0;
        _ownHitNext = _ownHitCount = 0;
        _haveOwnDeath = false;
        OwnDown = false;
        CanRise = false;
        OwnRiseMsLeft = -1;
        RunState = null; Objective = null; RunStairs = null; RunCamp = null;
    }

    /// <summary>Queue an interact with whatever is nearby. False while unwelcome.</summary>
    public bool RequestInteract(long nowMs)
    {
        if (!Welcomed)
        {
            return false;
        }

        // One pending slot holds the action, so a later request made before sending replaces this
        // one.
        _pendActionId = 2;
        _pendActionView = RenderTime(nowMs);
        return true;
    }

    /// <summary>Whether a full picture of this player's bag has arrived.</summary>
    public bool HasBag { get; private set; }
    public bool HasGear { get; private set; }
    public int GearUpdates { get; private set; }
    public int BagUpdates { get; private set; }
    public int ItemRejects => _itemIntent.Rejects;
    public (ushort Seq, string Code) LastItemReject => _itemIntent.LastReject;

    /// <summary>Ask the server to act on an item; the answer is an inventory update or a refusal.
    /// Returns the echoed sequence, or 0 while unwelcome.</summary>
    public ushort SendItemIntent(ItemOp op, byte from, byte to = 0, ushort count = 0, long itemId = 0)
    {
        if (!Welcomed)
        {
            return 0;
        }

        var p = new ItemIntentPacket { Seq = _itemIntent.Next(), Op = op, From = from, To = to, Count = count, ItemId = itemId };
        return _itemIntent.Send(p, _sendReliable);
    }

    void OnItems(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data);
        r.U8();
        var p = ItemsPacket.Read(ref r);
        if (p.Container == ItemContainer.Gear)
        {
            foreach (var e in p.Slots)
            {
                // All slots are checked before any write, so a bad packet throws with the gear
                // unchanged. Gear slots run from 0 to 8.
                if (e.Slot >= 9)
                {
                    throw new FormatException("equipment slot out of range");
                }
            }

            if (p.Full)
            {
                Array.Clear(OwnGear);
            }

            foreach (var e in p.Slots)
            {
                OwnGear[e.Slot] = e;
            }

            HasGear |= p.Full;
            GearUpdates++;
            return;
        }

        foreach (var e in p.Slots)
        {
            // All slots are checked before any write, so a bad packet throws with the bag
            // unchanged.
            if (e.Slot >= BagSlots)
            {
                throw new FormatException("bag slot out of range");
            }
        }

        // A full update wipes the bag first so slots it omits read as empty. A partial update
        // patches only the slots it lists.
        if (p.Full)
        {
            Array.Clear(OwnBag);
        }

        foreach (var e in p.Slots)
        {
            OwnBag[e.Slot] = e;
        }

        // Once a full picture has arrived, the flag stays set. Partial updates before that do not
        // set it.
        HasBag |= p.Full;
        BagUpdates++;
    }

    public int IntentRejects { get; private set; }
    public (PacketType Intent, string Code) LastIntentReject { get; private set; }

    void OnIntentReject(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data);
        r.U8();
        var p = IntentRejectPacket.Read(ref r);
        IntentRejects++;
        LastIntentReject = (p.Intent, p.Code);
        _rejects.Route(in p);
    }

    /// <summary>Raised for each entry added to the game log; entries are only built while
    /// someone subscribes.</summary>
    public event Action<GameLogEntry>? GameLogged;

    void LogLoot(in LootGrantedPacket p)
    {
        // Loot is not logged while a run level is set.
        if (GameLogged is not null && RunLevel is null && GameLogEntries.FromLoot(in p, out var line))
        {
            GameLogged(line);
        }
    }

    void LogCombat(in CombatEvent e)
    {
        if (GameLogged is null || !Welcomed)
        {
            return;
        }

        // A strike this player took names its attacker; otherwise this player's own blow names
        // the target.
        bool inbound = e.Attacker != Self;
        uint npc = inbound ? e.Attacker : e.Target;
        byte gen = inbound ? e.AttackerGen : e.TargetGen;
        // An npc whose species is unknown is logged with species 0.
        uint species = TrySpecies(npc, gen, out uint s) ? s : 0;
        if (GameLogEntries.FromCombat(in e, Self, species, out var line))
        {
            GameLogged(line);
        }
    }

    /// <summary>Logs the change since the last known coin count; the first count only sets the
    /// baseline.</summary>
    void LogCoins(uint now)
    {
        if (_logCoinsKnown && RunLevel is null && now != Coins)
        {
            // The unchecked wrap and the int cast give a signed change. Going from 100 to 95
            // coins, 95 - 100 wraps to 4294967291, which reads as -5. Coins still holds the
            // previous count here, so this must run before the new count is stored.
            GameLogged?.Invoke(new GameLogEntry(GameLogKind.Coins, (int)unchecked(now - Coins), 0, 0, false));
        }

        // The baseline counts as known even with no subscriber or during a run, so a later change
        // is measured from it. A transfer clears this flag, so the first count after a move is
        // never logged.
        _logCoinsKnown = true;
    }

    /// <summary>Logs the xp and level gained since the last known stats; the first stats after a
    /// welcome or a transfer only set the baseline.</summary>
    void LogStats(in StatsPacket now)
    {
        if (_logStatsKnown && GameLogged is not null && RunLevel is null)
        {
            // OwnStats still holds the previous packet here, so this must run before it is replaced.
            Span<GameLogEntry> lines = stackalloc GameLogEntry[2];
            int n = GameLogEntries.FromStats(OwnStats, in now, lines);
            for (int i = 0; i < n; i++) GameLogged(lines[i]);
        }

        _logStatsKnown = true;
    }

    void LogSkills(SkillXpEntry[] now)
    {
        if (GameLogged is null)
        {
            return;
        }

        foreach (var n in now)
        {
            // Each new entry is compared with the stored entry for the same skill, so this must
            // run before Skills is replaced. A skill with no stored entry logs nothing.
            foreach (var o in Skills)
            {
                if (o.Skill == n.Skill && GameLogEntries.FromSkill(in o, in n, out var line))
                {
                    GameLogged(line);
                }
            }
        }
    }

    void LogQuest(in QuestRowEntry now)
    {
        // The previous row comes from _quests, so this must run before the new row is stored. A
        // quest not seen before passes null.
        var was = _quests.TryGetValue(now.Quest, out var held) ? (QuestRowEntry?)held : null;
        if (GameLogged is not null && GameLogEntries.FromQuest(was, in now, out var line))
        {
            GameLogged(line);
        }
    }

    void LogTrade(in TradeStatePacket now)
    {
        // Only a trade that was applied and then closed is logged. It also needs the previous
        // state still in Trade, because its Theirs list names what this player received.
        if (GameLogged is null || now.Stage != TradeStageWire.Applied || now.End != TradeEndWire.Closed
            || Trade is not { } was)
        {
            return;
        }

        GameLogged(new GameLogEntry(GameLogKind.TradeDone, 0, 0, 0, false));
        // A missing list logs the completion line alone.
        foreach (var item in was.Theirs ?? [])
        {
            GameLogged(new GameLogEntry(GameLogKind.TradeItem, item.Count, 0, 0, false) { Item = item });
        }
    }

    public int LootGrants { get; private set; }
    public LootGrantedPacket LastLoot { get; private set; }
    public int LootRejects => _lootIntent.Rejects;
    public (ushort Seq, string Code) LastLootReject => _lootIntent.LastReject;

    /// <summary>The oldest loot grant not yet taken, or false when none is queued.</summary>
    public bool TryTakeLoot(out LootGrantedPacket loot) => _loot.TryDequeue(out loot);

    public ushort SendLootIntent(LootOp op, uint pile = 0, long itemId = 0, ulong toCharacter = 0)
    {
        if (!Welcomed)
        {
            return 0;
        }

        var p = new LootIntentPacket { Seq = _lootIntent.Next(), Op = op, Pile = pile, ItemId = itemId, ToCharacter = toCharacter };
        return _lootIntent.Send(p, _sendReliable);
    }

    void OnLootGranted(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data);
        r.U8();
        var p = LootGrantedPacket.Read(ref r);
        // The slot is checked before any state changes, so an out-of-range grant throws and leaves
        // piles and the queue as they were.
        if (p.Item.Slot >= BagSlots)
        {
            throw new FormatException("loot slot out of range");
        }

        // A grant naming a pile replaces that pile's entry; a pile still on the ground is kept.
        if (p.Pile != 0)
        {
            // Every earlier entry for the pile is dropped first, so one pile never has two lines.
            _piles.RemoveAll(q => q.Pile == p.Pile);
            if (p.IsPileGone)
            {
                // A vanished pile ends here without being counted, logged or queued.
                return;
            }

            if (!p.InBag)
            {
                // At 32 piles, the oldest known one is dropped to make room.
                if (_piles.Count == 32) { _piles.RemoveAt(0); }
                _piles.Add(p);
            }
        }

        LastLoot = p;
        LootGrants++;
        LogLoot(in p);
        // The queue keeps at most 32 grants. When it is full, the oldest untaken one is lost.
        if (_loot.Count == 32)
        {
            _loot.Dequeue();
        }

        _loot.Enqueue(p);
    }

    /// <summary>The item piles on the ground that this client knows of.</summary>
    public IReadOnlyList<LootGrantedPacket> Piles => _piles;

    /// <summary>Ask to pick up pile <paramref name="pile"/>'s item (by server pile id); the answer is a
    /// <see cref="LootGrantedPacket"/>. Returns the echoed sequence, or 0 while unwelcome.</summary>
    public ushort PickUpPile(uint pile)
        => SendLootIntent(LootOp.PickUpPile, pile: pile);

    /// <summary>The nearest pile within reach of (<paramref name="x"/>, <paramref name="y"/>), or null
    /// when none is.</summary>
    public static LootGrantedPacket? PileNear(IReadOnlyList<LootGrantedPacket> piles, int x, int y, int reachMm = 2700)
    {
        // Squares are taken in long. The default 2700 mm reach gives 7,290,000, and a distance
        // exactly equal to the reach still counts.
        long reachSq = (long)reachMm * reachMm;
        long bestSq = NoEnd;
        LootGrantedPacket? best = null;
        for (int i = 0; i < piles.Count; i++)
        {
            long dx = piles[i].X - x, dy = piles[i].Y - y;
            long d = dx * dx + dy * dy;
            // d >= bestSq keeps the earlier entry on a tie.
            if (d > reachSq || d >= bestSq)
            {
                continue;
            }

            best = piles[i];
            bestSq = d;
        }

        return best;
    }

    public IReadOnlyList<LootChestPacket> Chests => _chests;

    public ushort OpenChest(uint chest) => SendLootIntent(LootOp.OpenChest, chest);

    /// <summary>Ask to close chest <paramref name="chest"/>; the answer is a refreshed chest state.
    /// Returns the echoed sequence, or 0 while unwelcome.</summary>
    public ushort CloseChest(uint chest) => SendLootIntent(LootOp.CloseChest, chest);

    void OnLootChest(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data);
        r.U8();
        var p = LootChestPacket.Read(ref r);
        // Replace the chest's previous line in place; a fresh one joins the list.
        for (int i = 0; i < _chests.Count; i++)
        {
            if (_chests[i].Chest == p.Chest)
            {
                _chests[i] = p;
                return;
            }
        }

        // At 32 chests, the oldest known one is dropped to make room.
        if (_chests.Count == 32)
        {
            _chests.RemoveAt(0);
        }

        _chests.Add(p);
    }

    /// <summary>The nearest chest within reach of (<paramref name="x"/>, <paramref name="y"/>) that is
    /// not opened yet, or null when none is.</summary>
    public static LootChestPacket? ChestNear(IReadOnlyList<LootChestPacket> chests, int x, int y,
        int reachMm = 2700)
    {
        long reachSq = (long)reachMm * reachMm;
        long bestSq = NoEnd;
        LootChestPacket? best = null;
        for (int i = 0; i < chests.Count; i++)
        {
            var c = chests[i];
            // Opened chests never count, however close they are.
            if (c.State == LootChestState.Opened)
            {
                continue;
            }

            long dx = c.X - x, dy = c.Y - y;
            long d = dx * dx + dy * dy;
            if (d > reachSq || d >= bestSq)
            {
                continue;
            }

            best = c;
            bestSq = d;
        }

        return best;
    }

    /// <summary>Self-reported marks sent (diagnostics).</summary>
    public long MarksSent { get; private set; }

    /// <summary>Send a mark with an optional note. Returns the note as sent after clamping, or null
    /// before welcome, when nothing is sent.</summary>
    public string? SendMark(string? note = null)
    {
        if (!Welcomed)
        {
            return null;
        }

        string sane = MarkPacket.ClampNote(note);
        int n = MarkPacket.Write(_markOut, sane);
        _sendReliable(_markOut.AsSpan(0, n));
        MarksSent++;
        return sane;
    }

    /// <summary>The npc dialogue this client is reading, or null when none is open.</summary>
    public DialogueOpenPacket? Dialogue { get; private set; }

    /// <summary>Dialogue panels received this session (open or close).</summary>
    public long DialogueReceived { get; private set; }

    /// <summary>Queue a choice by its 0-based index into <see cref="Dialogue"/>'s options, tagged with
    /// the panel's sequence. False — nothing queued — while no dialogue is open.</summary>
    public bool RequestDialogueChoice(int choice, long nowMs)
    {
        // The uint cast rejects negatives and anything above 7 in one test, so only choices 0 to 7
        // can be queued.
        if (!Welcomed || Dialogue is not { } d || (uint)choice > 7)
        {
            return false;
        }

        _pendActionId = 3;
        _pendActionArg = InputActionId.ChooseArg(d.Seq, choice);
        _pendActionView = RenderTime(nowMs);
        return true;
    }

    /// <summary>Queue dismissing the open dialogue.</summary>
    public bool RequestDialogueClose(long nowMs)
    {
        if (!Welcomed || Dialogue is null)
        {
            return false;
        }

        _pendActionId = 4;
        _pendActionView = RenderTime(nowMs);
        return true;
    }

    void OnDialogueOpen(ReadOnlySpan<byte> data)
    {
        DialogueReceived++;
        Dialogue = Packet.Read<DialogueOpenPacket>(data);
    }

    void OnDialogueClose(ReadOnlySpan<byte> data)
    {
        DialogueReceived++;
        var p = Packet.Read<DialogueClosePacket>(data);
        // A close for a different npc leaves the open panel alone. Both kinds of panel still count
        // as received.
        if (Dialogue is { } open && open.Npc == p.Npc)
        {
            Dialogue = null;
        }
    }

    /// <summary>The taproot telegraph code read from <paramref name="s"/>'s flags; 0 for any other
    /// kind.</summary>
    public static int TaprootCode(in RemoteSample s) => MonsterAttacks.CodeOf(s.Flags2);

    /// <summary>The ground areas the taproot telegraph in <paramref name="s"/> marks, written to
    /// <paramref name="dest"/>.</summary>
    public static int TryTaprootAreas(in RemoteSample s, ReadOnlySpan<(int X, int Y, bool Lit)> braziers,
        Span<StrikeArea> dest)
        => MonsterAttacks.Areas((AttackId)MonsterAction(s), s.X, s.Y, s.Facing, TaprootCode(s), braziers, dest);

    /// <summary>This player's party id, or 0 when unpartied.</summary>
    public uint PartyId { get; private set; }

    /// <summary>The character id of <see cref="PartyId"/>'s leader, or 0 when unpartied.</summary>
    public int PartyLeader { get; private set; }

    /// <summary>The incoming invitation, or null.</summary>
    public PartyStatePacket? Invite { get; private set; }

    /// <summary>Party updates received this session.</summary>
    public int PartyUpdates { get; private set; }

    /// <summary>Own health/essence arrivals this session.</summary>
    public int PartyVitalsUpdates { get; private set; }

    /// <summary>Party intents the server refused.</summary>
    public int PartyRejects => _partyIntent.Rejects;
    public (ushort Seq, string Code) LastPartyReject => _partyIntent.LastReject;

    /// <summary>Send one party intent; the answer is a party update or a refusal addressed by echoed
    /// sequence. Returns the sequence, or 0 while unwelcome.</summary>
    public ushort SendPartyIntent(PartyOp op, uint partyId = 0, uint entity = 0, ulong characterId = 0)
    {
        if (!Welcomed)
        {
            return 0;
        }

        var p = new PartyIntentPacket { Seq = _partyIntent.Next(), Op = op, PartyId = partyId, Entity = entity, CharacterId = characterId };
        return _partyIntent.Send(p, _sendReliable);
    }

    /// <summary>Invite the player with this entity id. Returns 0 while unwelcome.</summary>
    public ushort InviteToParty(uint entity) => SendPartyIntent(PartyOp.Invite, entity: entity);

    /// <summary>Invite the player this client knows by <paramref name="name"/>. 0 while unwelcome or
    /// when no one of that name is known here; on a miss a local game line says so.</summary>
    public ushort InviteToParty(string name)
    {
        if (!Welcomed)
        {
            return 0;
        }

        uint found = PlayerNamed(name);
        // A miss comes back as uint.MaxValue, and it is reported with a local game line instead of
        // a send.
        if (found != uint.MaxValue)
        {
            return InviteToParty(found);
        }

        AddChatLine(new ChatLine(0, ChatKind.Game, 0, uint.MaxValue, 0, string.Empty,
            ChatCodes.Line("chat.invite-unknown"), "chat.invite-unknown"));
        return 0;
    }

    /// <summary>Invite the nearest player this client knows of (by its newest look). 0 while unwelcome or when
    /// none is near enough.</summary>
    public ushort InviteNearest()
    {
        if (!Welcomed)
        {
            return 0;
        }

        uint found = NearestPlayer(InviteRangeMm);
        if (found != uint.MaxValue)
        {
            return InviteToParty(found);
        }

        AddChatLine(new ChatLine(0, ChatKind.Game, 0, uint.MaxValue, 0, string.Empty,
            ChatCodes.Line("chat.invite-none"), "chat.invite-none"));
        return 0;
    }

    /// <summary>The nearest player (kind 1) this client knows of by its latest look within
    /// <paramref name="maxMm"/> of its own position, ties going to the lower id, or
    /// <see cref="uint.MaxValue"/> when none is.</summary>
    public uint NearestPlayer(int maxMm)
    {
        if (!TryOwnAt(out int ownX, out int ownY))
        {
            return uint.MaxValue;
        }

        NewestIds(_inviteIds);
        uint best = uint.MaxValue;
        // Starting the best at the range squared makes the range inclusive and rejects anything
        // beyond it without a separate check.
        long bestSq = (long)maxMm * maxMm;
        foreach (uint id in _inviteIds)
        {
            // This player and entities of any kind other than 1 are skipped.
            if (id == Self || !TryLatest(id, out var look, out _) || look.Kind != 1)
            {
                continue;
            }

            long dx = look.X - ownX, dy = look.Y - ownY;
            long d = dx * dx + dy * dy;
            // On equal distance, the lower id wins whatever order the ids are listed in.
            if (d > bestSq || (d == bestSq && id > best))
            {
                continue;
            }

            best = id;
            bestSq = d;
        }

        return best;
    }

    /// <summary>Whether the named player (kind 1) is known here by its latest look and within
    /// <paramref name="maxMm"/> of this player's own position.</summary>
    public bool PlayerWithin(uint entity, int maxMm)
    {
        if (entity == Self || !TryOwnAt(out int ownX, out int ownY))
        {
            return false;
        }

        if (!TryLatest(entity, out var look, out _) || look.Kind != 1)
        {
            return false;
        }

        long dx = look.X - ownX, dy = look.Y - ownY;
        // The range is inclusive, and squares are taken in long.
        return dx * dx + dy * dy <= (long)maxMm * maxMm;
    }
}
