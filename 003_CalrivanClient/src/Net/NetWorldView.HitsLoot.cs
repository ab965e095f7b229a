using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Net.Views.Dungeon;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net;

public partial class NetWorldView : Node3D
{
    private void HitEdges(float dt)
    {
        // Newest first, so a removal cannot shift the rows still to walk.
        for (int i = _hitsFrom.Count - 1; i >= 0; i--)
        {
            (uint target, float left) = _hitsFrom[i];
            left += dt;
            // Ages count up, and a row goes once it reaches HitFromS or its wolf is gone or dead.
            if (left >= HitFromS || !_wolves.TryGetValue(target, out WolfView w) || !w.Alive)
                _hitsFrom.RemoveAt(i);
            else
            {
                // The tuple is a copy, so the new age must be written back into the list.
                _hitsFrom[i] = (target, left);
                MarkHitFrom(w.Root.GlobalPosition);
            }
        }
    }

    /// <summary>One wedge per threat position: a threat already winding up
    /// keeps its own kind, otherwise it is marked as the source of a hit.</summary>
    private void MarkHitFrom(Vector3 at)
    {
        // Positions must match exactly, so only wedges at the identical point merge.
        for (int i = 0; i < _threats.Count; i++)
            if (_threats[i].At != at) continue;
            else
            {
                if (!ThreatWatch.WindsUp(_threats[i].Kind))
                    _threats[i] = (at, Threat.HitFrom);
                return;
            }
        // No wedge at this position yet.
        _threats.Add((at, Threat.HitFrom));
    }

    public void OverrideCameraKick(bool on) => _kickOverride = on;

    public void OverrideHitstopProfile(int profile) =>
        _hitstopOverride = (HitstopProfile)profile;

    public void OverrideHitstopScope(int scope)
    {
        if (_fx != null) _fx.ScopeOverride = (HitstopScope)scope;
    }

    /// <summary>Forces whether the gamepad counts as in use, replacing the
    /// background tracker's answer.</summary>
    public void OverrideRumblePad(bool inUse) => _padOverride = inUse;

    /// <summary>The host-forced pad flag, else whatever input switched last.</summary>
    private void RumblePad(CombatFx fx)
    {
        // A null override falls back to the tracker.
        fx.PadInUse = _padOverride ?? ActiveInputTracker.Last == InputDevice.Gamepad;
        fx.RumblePad = ActiveInputTracker.LastPad;
    }

    /// <summary>The feel settings, patched with any host-forced camera kick
    /// and hitstop profile.</summary>
    private CombatFeelSettings HitFeelOverrides(CombatFeelSettings feel)
    {
        // `with` yields a patched copy, and each override replaces only its own field.
        if (_kickOverride is { } kick) feel = feel with { CameraKick = kick };
        if (_hitstopOverride is { } hs) feel = feel with { HitstopProfile = hs };
        return feel;
    }

    public string HitFeelText()
    {
        int flinches = 0;
        foreach (WolfView w in _wolves.Values) flinches += w.Flinch.Count;
        // Only the own player's whiffs count.
        int whiffs = 0;
        foreach (PlayerView p in _players.Values)
            if (p.IsOwn) whiffs += p.Whiffs;
        // The invariant culture keeps the decimal point stable for scenario reads on any locale.
        // With no fx, every count reads 0 and the rate reads 1.
        return $"hitstops={_fx?.Hitstops ?? 0} kicks={_fx?.Kicks ?? 0} impacts={_fx?.Impacts ?? 0}"
             + $" flinches={flinches} whiffs={whiffs}"
             + $" rumbles={_fx?.Rumbles ?? 0} rumble={(_fx?.LastRumble is { Length: > 0 } lr ? lr : "-")}"
             + $" inhitstop={((_fx?.InHitstop ?? false) ? 1 : 0)} rate={(_fx?.AnimRate ?? 1f).ToString(System.Globalization.CultureInfo.InvariantCulture)} "
             + ImpactCallText();
    }

    private void ArrowHit(ViewFrame f, in CombatEvent e, uint self)
    {
        // This is counted before the lookup, so an own hit on an unknown target still counts.
        if (e.Attacker == self) _ownArrowHits++;
        if (!_wolves.TryGetValue(e.Target, out WolfView? wolf)) return;
        if (e.Attacker == self)
            // Own shots confirm against the locally called impact.
            wolf.ConfirmOwnArrow(f, in e, f.Client.LastShotTrue, _arrowCalls.InFlight);
        else wolf.OtherHit(f);
        StickArrow(f, wolf, e.Attacker);
    }

    // ── Impact calling ───────────────────────────────────────────────────
    //
    // Impacts are called locally only while the round trip is short enough
    // for the server's answer to agree; the ledger settles each call.
    public void OverrideCallRtt(int maxRttMs) => _callRttOverride = maxRttMs;

    private void CallFrame(ViewFrame f, GameClient client)
    {
        // No calls while the RTT is above the limit; the server's answer
        // still lands when it arrives.
        f.CallsContact = client.RttMs <= (_callRttOverride ?? f.Fx.Tune.PredictMaxRttMs);
        f.Calls.Step(f.NowMs, _lateCues);
        foreach (uint id in _lateCues)
            if (_wolves.TryGetValue(id, out WolfView? wv)) wv.LateCue(f);
        // Cleared after use, so the next Step starts from an empty list.
        _lateCues.Clear();
    }

    /// <summary>Judges the own arrows and bolts against the drawn bodies and
    /// calls each contact found this frame.</summary>
    private void ArrowCalls(ViewFrame f, int n)
    {
        if (!f.CallsContact) return;
        int drawn = WolfView.Drawn(f, _drawn, _drawnViews);
        int ends = f.Client.OwnArrowEnds(_arrowEnds);
        // The spans limit each buffer to what was filled this frame. Entries past those counts are
        // ignored.
        int hits = _arrowCalls.Judge(_arrowSamples.AsSpan(0, n), _arrowEnds.AsSpan(0, ends),
                                     _drawn.AsSpan(0, drawn), _arrowCallScratch, out bool fly);
        // A shot still in flight starts the confirm wait.
        if (fly) f.Calls.Watch(f.NowMs, f.ConfirmWaitMs, ImpactCalls.AnyTime);
        for (int i = 0; i < hits; i++)
        {
            ref ArrowCall h = ref _arrowCallScratch[i];
            CombatTrace.Mark("arrive", h.Attack == AttackId.PlayerArrow ? "arrow" : "bolt");
            // h.Body indexes _drawnViews, which is parallel to _drawn.
            if (h.Attack == AttackId.PlayerArrow) _drawnViews[h.Body].ArrowContact(f, f.Client.LastShotTrue);
            else BoltCall(f, in h, drawn);
        }
    }

    /// <summary>
    /// This is false while calling is off, even if a bolt is flying.
    /// </summary>
    private bool OwnBoltFlyingTo(uint target) =>
        (_frame?.CallsContact ?? false) && _arrowCalls.BoltFlyingTo(target);

    /// <summary>The scenario read: how many impacts were called, and whether
    /// calling is on this moment.</summary>
    public string ImpactCallText() =>
        $"{_frame?.Calls.Text() ?? "calls=0"} calling={((_frame?.CallsContact ?? false) ? 1 : 0)}";

    private void NumberAndKill(ViewFrame f, in CombatEvent e, uint self)
    {
        DamageNumber(f, in e, self);
        // Both a swing's kill and an arrow's kill record the kill spot.
        if (e.Outcome is CombatOutcome.Kill or CombatOutcome.ArrowKill) NoteKill(f.Client, e.Target);
    }

    /// <summary>Remembers where a body went down, keyed by its species, for
    /// the loot that follows.</summary>
    private void NoteKill(GameClient client, uint target)
    {
        if (!_wolves.TryGetValue(target, out WolfView? wolf)) return;
        // An unknown species is stored as 0, and KillSpot never matches 0, so such kills are never
        // used as drop spots.
        uint species = client.TrySpecies(target, out uint id) ? id : 0;
        // The list is capped at CursorPx entries, and the oldest is dropped first.
        if (_kills.Count == CursorPx) _kills.RemoveAt(0);
        _kills.Add((species, wolf.Root.Position, _host.NowMs));
    }

    /// <summary>The loot pass, once a frame. Grants wait in a small queue
    /// until their kill has been seen or the hold runs out.</summary>
    private void LootDrops(ViewFrame f, GameClient client)
    {
        // Created on the first pass rather than up front.
        if (_drops == null)
        {
            _drops = new LootDropView(LootLook.Shared, () => _fx?.Sound ?? SilentSfx.Instance);
            AddChild(_drops);
        }
        long now = _host.NowMs;
        // For example, a KillMemorySeconds of 2.5 keeps kills for 2500 ms.
        long memoryMs = (long)(LootLook.Shared.KillMemorySeconds * 1000f);
        _kills.RemoveAll(k => now - k.Ms > memoryMs);

        while (LootFeed.TryTake(out LootGrantedPacket p)) _waitingLoot.Add((p, now));
        // Without an own position, grants keep waiting while their age keeps counting, so they may
        // all be late once the position returns.
        if (OwnPosition is { } me)
        {
            for (int i = 0; i < _waitingLoot.Count;)
                if (PlaceDrop(client, _waitingLoot[i].Packet, me, now - _waitingLoot[i].Ms >= HoldMs))
                    _waitingLoot.RemoveAt(i);
                else i++;
            _drops.Tick(f.Dt, me);
        }
        // Piles are synced even when there is no own position.
        _drops.SyncPiles(client.Piles);
    }

    /// <summary>Place one grant, or decline while its kill is still unseen.</summary>
    private bool PlaceDrop(GameClient client, in LootGrantedPacket p, Vector3 me, bool late)
    {
        // Returning true drops the grant from the queue, since there is nothing to show for it.
        if (p.IsPileGone || p.Item.Count == 0) return true;

        // A bag grant with no source only plays the pick-up.
        if (p.InBag && p.Source == 0) { _drops.PickUpOnly(me); return true; }

        // A bag grant that matches a nearby pile picks that pile up.
        if (p.InBag && _drops.PickUpPile(p.Item.Def, me, 4f)) return true;

        // The kill spot, else a live chest nearby; once the hold has run out
        // the grant drops at the player instead.
        Vector3? spot = KillSpot(p.Source) ?? ChestSpot(client, p.Source, me);
        // Returning false keeps the grant queued; it is retried next frame until its kill spot
        // appears or the hold runs out.
        if (spot == null && !late) return false;
        Vector3 at = spot ?? me;

        Vector3 goal;
        // A ground pile uses the server's own position, and only bag grants and source drops
        // scatter.
        if (!p.InBag && p.Pile != 0)
            goal = Ground(WorldSpace.ToScene(p.X, p.Y));
        else
        {
            // Golden-angle hops so consecutive drops never land on one spot.
            float a = _dropSeq * 2.39996f;
            goal = Ground(at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * LootLook.Shared.ScatterMetres);
        }
        // _dropSeq advances for every placed drop, ground piles included, so the variant cycles 0,
        // 1, 2 across all of them.
        int variant = _dropSeq++ % 3;

        string text = Text(ItemCatalog.Shipped.NameKeyOf(p.Item.Def));
        if (p.Item.Count > 1) text = $"{text} ×{p.Item.Count}";
        // The pile id is passed only for ground grants, and bag grants get 0.
        _drops.Spawn(at + Vector3.Up * 0.6f, goal, LootLook.Shared.GradeOf(in p), text, p.InBag, p.InBag ? 0u : p.Pile, p.Item.Def, variant);
        return true;
    }

    /// <summary>Snap a scatter spot to the floor so a drop never lands inside
    /// a wall.</summary>
    private Vector3 Ground(Vector3 at) => new(at.X, GroundHeight(at.X, at.Z), at.Z);

    /// <summary>The remembered place a body of this species went down, if its
    /// kill is still remembered.</summary>
    private Vector3? KillSpot(uint species)
    {
        for (int i = _kills.Count - 1; i >= 0; i--)
            // Newest first: a fresher kill of the same species wins.
            if (species != 0 && _kills[i].Species == species) return _kills[i].At;
        return null;
    }

    /// <summary>The boss's chest within six metres that is still lootable.</summary>
    private static Vector3? ChestSpot(GameClient client, uint boss, Vector3 me)
    {
        foreach (LootChestPacket c in client.Chests)
            if (c.Boss == boss && c.State != LootChestState.Empty)
            {
                Vector3 at = WorldSpace.ToScene(c.X, c.Y);
                // Only the horizontal distance counts, so height is ignored.
                if (new Vector2(at.X - me.X, at.Z - me.Z).Length() <= 6f) return at;
            }
        return null;
    }

    private void ClearLootDrops()
    {
        _drops?.Clear();
        _kills.Clear();
        _waitingLoot.Clear();
    }

    /// <summary>Three drops in a row, one per grade, beside the own player.</summary>
    public void PreviewLoot()
    {
        // The drop view exists only after the first loot pass, so until then this does nothing.
        if (OwnPosition is not { } me || _drops == null) return;
        Vector3 at = Ground(me + new Vector3(1.6f, 0, -0.6f));
        (string item, LootGrade grade)[] drops =
        {
            ("tardale:rootwolf_pelt", LootGrade.Common),
            ("tardale:cellar_cowl", LootGrade.Fine),
            ("base:chest_mail", LootGrade.Masterwork),
        };
        for (int i = 0; i < drops.Length; i++)
        {
            // Drops sit 0.8 apart across. The middle one (i = 1) is pushed back by
            // DoorArriveSeconds.
            Vector3 goal = Ground(at + new Vector3(-0.8f + i * 0.8f, 0, DoorArriveSeconds * (i % 2)));
            uint def = ContentId.Hash(drops[i].item);
            _drops.Spawn(at + Vector3.Up * 0.6f, goal, drops[i].grade,
                         Text(ItemCatalog.Shipped.NameKeyOf(def)), false, 0, def, i);
        }
    }

    public string LootDropProbe() => _drops?.Probe() ?? "drops=0";

    /// <summary>Points the shared dungeon state at this client's, once per
    /// state instance.</summary>
    private void WireDungeonState(GameClient client)
    {
        // Rewiring happens only when the client hands out a different state instance. The lambdas
        // capture this client and read it live on every call.
        if (ReferenceEquals(DungeonStates.Server, client.DungeonState)) return;
        DungeonStates.Server = client.DungeonState;
        DungeonStates.ServerTimeMs = () => client.RenderTime(_host.NowMs);
        DungeonStates.Chests = () => client.Chests;
        DungeonStates.Piles = () => client.Piles;
        DungeonStates.Objective = () => client.Objective;
    }

    private void MonsterPass(ViewFrame f, GameClient client)
    {
        f.Wolves.Clear();
        f.Own = _players.TryGetValue(client.Self, out PlayerView? own) ? own : null;
        RemoteSample s = default;
        foreach (uint id in _ids)
        {
            // Only kind 2 samples are monsters here, and the own entity is skipped. s is reused
            // across iterations by ref.
            if (id == client.Self || !client.TrySample(id, f.RenderMs, out s) || s.Kind != 2) continue;
            if (!_kit.Available) Place(id, in s, false);
            else if (client.TrySpecies(id, out uint species))
            {
                WolfView wolf = Monster(id, species);
                wolf.Seen = _tick;
                wolf.Update(f, in s);
                f.Wolves.Add(wolf);
            }
        }
        // Quiet zones are rebuilt from scratch every pass, from this frame's wolves only.
        _quiet.Clear();
        foreach (WolfView w in f.Wolves)
            w.Show?.Quiet(f, _quiet, w.BodyRadiusMm(client));
        KeepOutBoxes(f);
        StipplePlayers(f);
    }

    public IReadOnlyList<QuietZone> Quiet => _quiet;

    private void NpcFrame(ViewFrame f, GameClient client, uint id, in RemoteSample s)
    {
        if (!_npcs.TryGetValue(id, out NpcView? npc))
        {
            // Any other view under this id is removed first, so the id maps to one view.
            RemoveOther(id);
            // The open dialogue names its NPC; otherwise the one placed here.
            NpcDef? def = client.Dialogue is { } open && open.Npc == id && Npcs.TryGet(open.NpcDef, out NpcDef? known)
                ? known
                : Npcs.At(s.X, s.Y);
            npc = new NpcView(this, id, _kit, def, NpcName(def));
            _npcs[id] = npc;
        }
        npc.Seen = _tick;
        npc.Update(f, in s);
    }

    public string NpcName(NpcDef? def) => def is not null ? Text(def.Name) : Text("npc.unknown");

    /// <summary>The closest NPC within three metres, ties to the lower id.</summary>
    public NpcView? NpcNear(int x, int y)
    {
        NpcView? best = null;
        long bestD = 0;
        foreach (NpcView npc in _npcs.Values)
        {
            long dx = npc.Sample.X - x, dy = npc.Sample.Y - y;
            // The math runs in long because the squares overflow int. For example, 50,000 squared
            // is 2.5e9. 9,000,000 is 3,000 squared, so no square root is needed.
            long d = dx * dx + dy * dy;
            if (d > 9_000_000L) continue;
            // The <= on equal distance lets the lower id win regardless of dictionary order.
            if (best == null || d < bestD || (d == bestD && npc.Id <= best.Id))
            {
                bestD = d;
                best = npc;
            }
        }
        return best;
    }

    public Dictionary<uint, NpcView>.ValueCollection NpcViews => _npcs.Values;

    public float MarkLift(uint id) =>
        _npcs.TryGetValue(id, out NpcView? npc) && npc.Mark.Length > 0 ? 0.95f : 0f;

    public NpcView? Npc(uint id) => _npcs.TryGetValue(id, out NpcView? npc) ? npc : null;

    public string NpcText()
    {
        // Sorted so the text lists NPCs in id order on every call.
        var ids = new List<uint>(_npcs.Keys);
        ids.Sort();
        var sb = new StringBuilder();
        foreach (uint id in ids)
            sb.Append(sb.Length > 0 ? " " : "").Append(_npcs[id].ProbeText());
        return sb.ToString();
    }

    /// <summary>Queues a made-up combat outcome from the own player against
    /// the nearest live monster.</summary>
    public void PreviewOutcome(int outcome, bool crit)
    {
        // Needs a frame for the timestamp and a live target. The attacker is 0 when there is no
        // client.
        if (_frame == null || NearestLiveWolf() is not { } target) return;
        _events.Add(new CombatEvent
        {
            Outcome = (CombatOutcome)outcome,
            Attacker = _host.Client?.Self ?? 0u,
            Target = target,
            Damage = PreviewDamage,
            Crit = crit,
            AtMs = _frame.NowMs,
        });
    }

    private uint? NearestLiveWolf()
    {
        uint? best = null;
        float bestD = float.MaxValue;
        Vector3 from = _players.TryGetValue(_host.Client?.Self ?? 0u, out PlayerView? own)
            ? own.Root.GlobalPosition : Vector3.Zero;
        foreach ((uint id, WolfView wolf) in _wolves)
        {
            // Dead wolves get MaxValue, which never beats the strict < below. With no live wolf,
            // the result stays null.
            float d = wolf.Alive ? wolf.Root.GlobalPosition.DistanceSquaredTo(from) : float.MaxValue;
            if (d < bestD)
            {
                bestD = d;
                best = id;
            }
        }
        return best;
    }

    public void OverrideBurstCap(int cap)
    {
        if (_fx != null) _fx.Bursts.Cap = cap;
    }

    public string OutcomeText() =>
        _fx != null ? $"last={_fx.LastOutcome} layers={_fx.LastLayers} {_fx.OutcomeReport()}" : "none";

    public void PreviewMonster(string species, int phase, int meter)
    {
        uint hash = ContentId.Hash(species);
        foreach (WolfView wolf in _wolves.Values)
            if (wolf.Show is { } show && _client is { } client
                && client.TrySpecies(wolf.Id, out uint s) && s == hash)
                show.Preview(phase, meter);
    }

    private void Overlays(ViewFrame f, GameClient client)
    {
        Surfaces(f, client);
        Hazards(f, client);
        Threats(f, client);
        Pips(client);
        LootDrops(f, client);
    }

    private void ClearOverlays()
    {
        _hazards?.Clear();
        _surfaces?.Clear();
        ClearLootDrops();
        ClearThreats();
        foreach (Label3D pip in _pips.Values) ViewMath.Retire(pip);
        _pips.Clear();
    }

    /// <summary>How many target pips are shown this frame.</summary>
    public int PipCount { get; private set; }

    /// <summary>A pip over each visible player that a live monster targets,
    /// enlarged when a boss is one of those targeting them.</summary>
    private void Pips(GameClient client)
    {
        _pipWanted.Clear();
        RemoteSample s = default;
        long sampleMs = default;
        foreach (WolfView w in _wolves.Values)
        {
            if (!w.Alive || !client.TryLatest(w.Id, out s, out sampleMs)) continue;
            if ((s.Flags2 & 8) == 0) continue;
            bool big = w.Entry.Rig?.Boss != null;
            // Operator precedence makes this (had entry && was) || big, so once any boss targets a
            // player the pip stays large for that frame, whatever order the monsters come in.
            _pipWanted[s.TargetId] = _pipWanted.TryGetValue(s.TargetId, out bool was) && was || big;
        }
        int shown = 0;
        foreach (KeyValuePair<uint, Label3D> pr in _pips)
        {
            bool wanted = _pipWanted.TryGetValue(pr.Key, out bool big) && _players.TryGetValue(pr.Key, out PlayerView? pv) && pv.Root.Visible;
            // Unwanted pips are hidden, not retired, so a player targeted again reuses the same
            // label.
            pr.Value.Visible = wanted;
            if (!wanted) continue;
            shown++;
            pr.Value.GlobalPosition = _players[pr.Key].Root.GlobalPosition + new Vector3(0f, CueHeadM, 0f);
            pr.Value.Scale = Vector3.One * (big ? 1.3f : 1f);
            // Entries that already had a pip are removed here, so only targets still needing a new
            // pip reach the loop below. This removes from _pipWanted while walking _pips, which is
            // a different dictionary.
            _pipWanted.Remove(pr.Key);
        }
        foreach (KeyValuePair<uint, bool> p in _pipWanted)
        {
            if (!_players.TryGetValue(p.Key, out PlayerView? v) || !v.Root.Visible) continue;
            var pip = new Label3D
            {
                Name = $"TargetPip{p.Key}", Text = "▼", FontSize = 96, OutlineSize = 20, PixelSize = 0.005f,
                NoDepthTest = true, Modulate = new Color(1f, 0.36f, 0.14f), OutlineModulate = new Color(0.16f, 0.05f, 0.02f),
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            };
            pip.Layers = 4u;
            AddChild(pip);
            pip.GlobalPosition = v.Root.GlobalPosition + new Vector3(0f, CueHeadM, 0f);
            pip.Scale = Vector3.One * (p.Value ? 1.3f : 1f);
            _pips[p.Key] = pip;
            shown++;
        }
        PipCount = shown;
        OwnPipCue(client);
    }

    /// <summary>Floats the practice credit the server reported for the own
    /// attack above the dummy, and flashes it.</summary>
    private void Practice(ViewFrame f, in CombatEvent e, uint self)
    {
        if (e.Attacker != self || !_wolves.TryGetValue(e.Target, out WolfView? wolf)) return;
        bool guard = e.Drill == PracticeDrill.PerfectGuard;
        // Holds the last hit's credit, not a running sum.
        if (guard) _ownPracticeGuards = e.Damage; else _ownPracticeDodges = e.Damage;
        string text = Text(guard ? "combat.practice_guard" : "combat.practice_dodge").Replace("{0}",
            e.Damage.ToString(CultureInfo.InvariantCulture));
        // With no rig, the text floats 2.6 above the root, which is 1.9 plus 0.7.
        Vector3 at = wolf.Root.GlobalPosition + new Vector3(0, (wolf.Entry.Rig?.Height ?? 1.9f) + 0.7f, 0);
        f.Fx.Text(at, text, guard ? PracticeGuardColour : PracticeDodgeColour);
        wolf.Root.Flash();
    }

    /// <summary>The own guard credit from the last practice hit.</summary>
    public int OwnPracticeGuards() => _ownPracticeGuards;

    /// <summary>The own dodge credit from the last practice hit.</summary>
    public int OwnPracticeDodges() => _ownPracticeDodges;

    /// <summary>An entity's current position, or null when it has no valid view.</summary>
    public Vector3? EntityPosition(uint id)
    {
        // Players are checked first, then NPCs, then placeholders, and freed nodes are skipped.
        if (_players.TryGetValue(id, out PlayerView? p) && GodotObject.IsInstanceValid(p.Root))
            return p.Root.GlobalPosition;
        if (_npcs.TryGetValue(id, out NpcView? n) && GodotObject.IsInstanceValid(n.Root))
            return n.Root.GlobalPosition;
        if (_placeholders.TryGetValue(id, out Placeholder? ph) && GodotObject.IsInstanceValid(ph.Node))
            return ph.Node.GlobalPosition;
        return null;
    }

    /// <summary>The nearest live wolf's sampled offset from the predicted
    /// position (zero when none exist or there is no prediction).</summary>
    public Vector2I NearestWolf()
    {
        GameClient? c = _client;
        if (c == null || !c.HasPrediction) return Vector2I.Zero;
        long best = long.MaxValue;
        Vector2I gap = Vector2I.Zero;
        foreach (WolfView wv in _wolves.Values)
        {
            if (!wv.Alive) continue;
            long dx = wv.SampleX - c.Predicted.X, dy = wv.SampleY - c.Predicted.Y;
            // The squares are summed in long to avoid overflow. Only a strictly closer wolf
            // replaces the gap, so ties keep the first one found.
            if (dx * dx + dy * dy < best) { best = dx * dx + dy * dy; gap = new Vector2I((int)dx, (int)dy); }
        }
        return gap;
    }

    /// <summary>Metres from the own body to the nearest other player
    /// (-1 when there is none).</summary>
    public float NearestOtherPlayerM()
    {
        if (OwnPosition is not { } own) return -1f;
        float best = -1f;
        foreach (PlayerView pv in _players.Values)
        {
            if (pv.IsOwn || !GodotObject.IsInstanceValid(pv.Root)) continue;
            Vector3 d = pv.Root.Position - own;
            float m = new Vector2(d.X, d.Z).Length();
            // -1 marks none yet, and the distance is on the ground plane only.
            if (best == -1f || m < best) best = m;
        }
        return best;
    }

    /// <summary>Milliseconds until the soonest wolf strike (-1 when no strike
    /// is pending).</summary>
    public int NearestStrikeInMs()
    {
        GameClient? c = _client;
        if (c == null) return -1;
        long now = c.ThreatTime(_host.NowMs);
        long best = long.MaxValue;
        foreach (WolfView w in _wolves.Values)
        {
            // Strikes at or before now are no longer pending.
            if (w.StrikeMs <= now) continue;
            long until = w.StrikeMs - now;
            if (until < best) best = until;
        }
        return best == long.MaxValue ? -1 : (int)best;
    }
}
