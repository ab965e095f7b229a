using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Hud.Model;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Net.Views.Dungeon;
using Calrivan.Client.World;
using Calrivan.Client.World.Water;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net;

/// <summary>
/// The whole-world view: every player in the level, and every monster in it, driven by the
/// server's samples. Attach as a child of a <see cref="NetSimHost"/>.
/// <para>Own body: movement prediction — integrate the predicted state locally every
/// *sim* step (so we never advance while saving), and nudge it toward the server's view
/// of our body at each snapshot if they diverge; local attack intent — left-click nudges
/// our LOCAL simulated attack start so the swing animation appears immediately, not after
/// a round-trip; monster hits — their <c>FxEvent</c> is authoritative: the target recoils
/// and an impact number rises there even if we predicted a miss. There is NO own-hit HUD
/// number: the server's damage line says what we did, once, where it landed.</para>
/// Everything else is drawn straight off the server's samples, smoothed just enough to
/// not jitter: other players INTERPOLATE between their last two samples (so two clients
/// never show them in different places), and each monster freezes on its last and glides
/// to the next — the sim's own physics makes every <c>MonsterSample</c> carry x, y, eye
/// height, yaw, velocity, AND state, so no monster is drawn from a position/velocity/state
/// it hasn't been given. The shared remote math lives in <c>ClientCore.RemoteInterpolator</c>.
/// </summary>
public partial class NetWorldView : Node3D
{
    public WaterMap Water
    {
        get => _water;
        // When a frame already exists it is kept in step with the new map.
        set { _water = value; if (_frame is not null) _frame.Water = value; }
    }

    /// <summary>Player <paramref name="id"/>'s drawn state, for the probe. Empty if no such player.</summary>
    public string PlayerProbe(int id)
    {
        // A negative id becomes a large unsigned key.
        if (!_players.TryGetValue((uint)id, out var p)) return "";
        return $"state={p.Root.State} t={p.Root.StateTime:F2} trail={p.TrailPoints} grace={(p.GraceLeft > 0f ? 1 : 0)}"
             + $" charge={p.ChargeShown} attune={(int)p.AttunementShown} ring={(p.RingShown ? 1 : 0)} rhythm={p.RhythmShown}"
             + $" heavy={p.HeavyShown} flinch={(p.Root.Flinching ? 1 : 0)} twist={(int)MathF.Abs(p.AimTwistDeg)} hits={HitsBy((uint)id)}"
             + $" bolt={p.BoltShownDeg.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} {p.Root.ProbeText()}";
    }

    /// <summary>Whether player <paramref name="id"/> shows a brand, and whether the dungeon says it carries one.</summary>
    public string BrandProbe(int id)
    {
        bool brand = _players.TryGetValue((uint)id, out var p) && p.HasBrand;
        bool source = DungeonStates.Current?.CarriesBrand((uint)id) ?? false;
        return $"brand={(brand ? 1 : 0)} source={(source ? 1 : 0)}";
    }

    /// <summary>How many monster views there are, how many of them wear the view their species asks
    /// for, and which species the views are.</summary>
    public string MonsterSpeciesProbe()
    {
        var client = _client;
        if (client is null) return "";
        int told = 0;
        var species = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (_, wolf) in _wolves)
        {
            species.Add(wolf.Entry.Species);
            // A view is "told" only when its entry is the one MonsterViews gives for the species
            // the client reports.
            if (client.TrySpecies(wolf.Id, out var kind) && MonsterViews.For(kind) == wolf.Entry) told++;
        }
        return $"views={_wolves.Count} told={told} species={string.Join(",", species)}";
    }

    /// <summary>Every entity some monster is targeting right now.</summary>
    public string MonsterTargetProbe()
    {
        var client = _client;
        if (client is null) return "targets=";
        var targets = new SortedSet<uint>();
        // These are filled by TryLatest through ref and reused for every monster.
        RemoteSample s = default;
        long stamp = default;
        foreach (var (_, wolf) in _wolves)
            if (client.TryLatest(wolf.Id, out s, out stamp) && (s.Flags2 & 8) != 0)
                targets.Add(s.TargetId);
        return "targets=" + string.Join(",", targets);
    }

    /// <summary>The monsters targeting <paramref name="target"/>, and those of them winding up on it.</summary>
    public string MonsterHuntersProbe(long target)
    {
        var hunters = new SortedSet<uint>();
        var winding = new SortedSet<uint>();
        var client = _client;
        RemoteSample s = default;
        long stamp = default;
        if (client is not null)
        {
            foreach (var (_, wolf) in _wolves)
            {
                // The target is compared as uint, so only its low 32 bits count.
                if (!client.TryLatest(wolf.Id, out s, out stamp) || (s.Flags2 & 8) == 0 || s.TargetId != (uint)target) continue;
                hunters.Add(wolf.Id);
                // The low three bits of Flags carry the monster state.
                if ((MonsterState)(byte)(s.Flags & 7) == MonsterState.WindUp) winding.Add(wolf.Id);
            }
        }
        return "hunters=" + string.Join(",", hunters) + " winding=" + string.Join(",", winding);
    }

    /// <summary>What the monsters of <paramref name="species"/> do and what their views show of it.</summary>
    public string MonsterActionProbe(string species)
    {
        var client = _client;
        // The empty reply lists every key the full reply has, so a reader always finds the same
        // fields.
        if (client is null)
            return "monsters=0 actions= views= shown= clips= areas=0 hidden=0 cue=0 cards=0 meter=-1 pips=0 live=0 live_tick=-1 rim=0";
        uint kind = ContentId.Hash(species);
        // meter and liveTick start at -1 so that a real value of 0 still wins Math.Max and "none"
        // stays distinguishable.
        int monsters = 0, areas = 0, hidden = 0, cards = 0, meter = -1, live = 0, liveTick = -1;
        float span = 0f, cue = 0f, rim = 0f, cueNow = 0f, windK = -1f, hitFlash = 0f;
        var actions = new SortedSet<string>(StringComparer.Ordinal);
        var views = new SortedSet<string>(StringComparer.Ordinal);
        var shown = new SortedSet<string>(StringComparer.Ordinal);
        var clips = new SortedSet<string>(StringComparer.Ordinal);
        RemoteSample s = default;
        long stamp = default;
        foreach (var (_, wolf) in _wolves)
        {
            if (!client.TrySpecies(wolf.Id, out var sp) || sp != kind) continue;
            monsters++;
            views.Add(wolf.Entry.Species);
            if (wolf.Show is { } show)
            {
                foreach (int action in show.Shown) shown.Add(MonsterAttacks.ActionName((byte)action));
                areas = Math.Max(areas, show.AreasShown);
                hidden = Math.Max(hidden, show.AreasHidden);
                span = Math.Max(span, show.AreaSpan);
                meter = Math.Max(meter, show.Meter);
                // Clips are collected only for monsters that have a show, and the locomotion clip
                // is left out.
                if (wolf.Root.State != "loco") clips.Add(wolf.Root.State);
            }
            cue = Math.Max(cue, wolf.CueShown);
            rim = Math.Max(rim, wolf.RimShown);
            cueNow = Math.Max(cueNow, wolf.CueNow);
            // A winding monster reports at least 0 and anything else reports -1, so wind_k is -1
            // only when nothing alive is winding up.
            windK = Math.Max(windK, wolf.Alive && wolf.WindingUp ? Math.Max(wolf.TelegraphProgress, 0f) : -1f);
            hitFlash = Math.Max(hitFlash, wolf.Root.HitFlashNow);
            live = Math.Max(live, wolf.LiveHitNow.Item1);
            liveTick = Math.Max(liveTick, wolf.LiveHitNow.Item2);
            cards += wolf.Card?.Count ?? 0;
            // An action name is recorded only during WindUp or Recover, and never for action 0.
            if (client.TryLatest(wolf.Id, out s, out stamp)
                && (MonsterState)(byte)(s.Flags & 7) is MonsterState.WindUp or MonsterState.Recover
                && GameClient.MonsterAction(ref s) != 0)
                actions.Add(MonsterAttacks.ActionName(GameClient.MonsterAction(ref s)));
        }
        string counts = $"monsters={monsters} actions={string.Join(",", actions)} views={string.Join(",", views)} shown={string.Join(",", shown)} "
                      + $"clips={string.Join(",", clips)} areas={areas} hidden={hidden} cards={cards} meter={meter} pips={PipCount} live={live} live_tick={liveTick} ";
        // Floats go through the invariant culture so the decimal separator is always a dot.
        return counts + string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"span={span:F1} cue={cue:F2} rim={rim:F2} numbers_moved={NumbersMoved} numbers_merged={_fx?.NumbersMerged ?? 0} " +
            $"cue_now={cueNow:F2} wind_k={windK:F2} hit_flash={hitFlash:F2} hits_quiet={_fx?.HitsQuiet ?? 0} numbers_hidden={NumbersHidden}");
    }

    /// <summary>For the first living monster of <paramref name="species"/>: every player's distance to it,
    /// nearest first, its contact distance, and how many players stand inside that.</summary>
    public string PartyDistanceProbe(string species)
    {
        // Even the empty reply still reports the stippled count.
        string none = $"party_mm= contact_mm=0 inside=0 stippled={BodiesStippled}";
        var client = _client;
        if (client is null || !client.HasPrediction) return none;
        uint kind = ContentId.Hash(species);
        RemoteSample s = default, other = default;
        long stamp = default;
        foreach (var (_, wolf) in _wolves)
        {
            // Only the first living, sampled monster of the species in dictionary order is
            // measured. The method returns from inside the loop.
            if (!wolf.Alive || !client.TrySpecies(wolf.Id, out var sp) || sp != kind || !client.TryLatest(wolf.Id, out s, out stamp)) continue;
            int contact = BodyBlock.Contact(wolf.BodyRadiusMm(client));
            int inside = 0;
            var distances = new List<long>();
            foreach (uint id in _players.Keys)
            {
                long x, y;
                // Our own position comes from prediction and everyone else's from their latest
                // sample. A player with no sample yet is left out of the list.
                if (id == client.Self) { x = client.Predicted.X; y = client.Predicted.Y; }
                else if (client.TryLatest(id, out other, out stamp)) { x = other.X; y = other.Y; }
                else continue;
                // The distance is truncated to whole mm. For example, offsets of 3000 and 4000
                // give 5000.
                long d = (long)Math.Sqrt((double)((x - s.X) * (x - s.X) + (y - s.Y) * (y - s.Y)));
                distances.Add(d);
                // A player exactly at the contact distance does not count as inside.
                if (d < contact) inside++;
            }
            distances.Sort();
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"party_mm={string.Join(",", distances)} contact_mm={contact} inside={inside} stippled={BodiesStippled}");
        }
        return none;
    }

    /// <summary>Every wolf as <c>id:state@distance</c>, nearest first.</summary>
    public string WolvesText()
    {
        var client = _client;
        if (client is null || !client.HasPrediction) return "";
        var rows = new List<(long Sq, string Text)>();
        foreach (var (_, wolf) in _wolves)
        {
            long dx = wolf.SampleX - client.Predicted.X;
            long dy = wolf.SampleY - client.Predicted.Y;
            long sq = dx * dx + dy * dy;
            // Alerted is printed as "Alert".
            string state = wolf.State == MonsterState.Alert ? "Alert" : wolf.State.ToString();
            // Squared mm become metres with one decimal, for example 2500 mm gives "2.5m".
            rows.Add((sq, $"{wolf.Id}:{state}@{Math.Sqrt(sq) / 1000d:F1}m{(wolf.Alive ? "" : "(dead)")}"));
        }
        rows.Sort((a, b) => a.Sq.CompareTo(b.Sq));
        return string.Join(" ", rows.ConvertAll(r => r.Text));
    }

    /// <summary>The offset in mm from our body to the nearest idle living wolf within the ring, or zero.</summary>
    public Vector2I NearestIdleWolf(int minMm, int maxMm)
    {
        var client = _client;
        if (client is null || !client.HasPrediction) return Vector2I.Zero;
        // The ring is compared in squared mm, so no square root is needed. The squares are built
        // in long because 50000 mm squared already exceeds int. The lower bound is inclusive and
        // the upper bound exclusive.
        long best = (long)maxMm * maxMm;
        long min = (long)minMm * minMm;
        var found = Vector2I.Zero;
        foreach (var (_, wolf) in _wolves)
        {
            if (!wolf.Alive || wolf.State != MonsterState.Idle) continue;
            long dx = wolf.SampleX - client.Predicted.X;
            long dy = wolf.SampleY - client.Predicted.Y;
            long sq = dx * dx + dy * dy;
            if (sq >= min && sq < best) { best = sq; found = new Vector2I((int)dx, (int)dy); }
        }
        // Zero means no wolf was found, but it is also the offset of a wolf standing exactly on us
        // when minMm is 0.
        return found;
    }

    /// <summary>The id of the nearest living wolf within the ring, or -1.</summary>
    public long NearestWolfId(int minMm, int maxMm, bool idleOnly)
    {
        var client = _client;
        if (client is null || !client.HasPrediction) return -1L;
        long best = (long)maxMm * maxMm;
        long min = (long)minMm * minMm;
        long found = -1L;
        foreach (var (id, wolf) in _wolves)
        {
            if (!wolf.Alive || (idleOnly && wolf.State != MonsterState.Idle)) continue;
            long dx = wolf.SampleX - client.Predicted.X;
            long dy = wolf.SampleY - client.Predicted.Y;
            long sq = dx * dx + dy * dy;
            if (sq >= min && sq < best) { best = sq; found = id; }
        }
        return found;
    }

    /// <summary>The offset in mm from our body to a living wolf, or zero.</summary>
    public Vector2I WolfOffset(long id)
    {
        var client = _client;
        if (client is null || !client.HasPrediction || !_wolves.TryGetValue((uint)id, out var wolf) || !wolf.Alive)
            return Vector2I.Zero;
        return new Vector2I(wolf.SampleX - client.Predicted.X, wolf.SampleY - client.Predicted.Y);
    }

    public long[] WolfIds()
    {
        var ids = new List<long>(_wolves.Count);
        foreach (uint id in _wolves.Keys) ids.Add(id);
        // Sorted so callers get the same order regardless of dictionary order.
        ids.Sort();
        return ids.ToArray();
    }

    public string WolfProbe(long id)
    {
        if (!_wolves.TryGetValue((uint)id, out var wolf)) return "";
        return $"state={wolf.State} alive={(wolf.Alive ? 1 : 0)}";
    }

    public string OwnLastAction()
    {
        // The first own player found answers.
        foreach (var (_, p) in _players)
            if (p.IsOwn) return p.Root.LastAction;
        return "";
    }

    public string OwnState()
    {
        foreach (var (_, p) in _players)
            if (p.IsOwn) return p.Root.State;
        return "";
    }

    /// <summary>When our predicted swing, roll, draw and runes started or are ready.</summary>
    public string OwnActionStarts()
    {
        var client = _host.Client;
        if (client is null || !client.HasPrediction) return "";
        var actions = client.PredictedActions;
        var runes = client.PredictedRunes;
        return $"swing={actions.ComboStep}@{actions.AttackReadyAt} roll={client.Predicted.DodgeUntil}"
             + $" draw={(actions.Drawing ? actions.DrawStart : -1L)} rune={runes.ReadyAt0},{runes.ReadyAt1},{runes.ReadyAt2}";
    }

    public int OwnStamina()
    {
        var client = _host.Client;
        if (client is null || !client.HasPrediction) return 0;
        return client.PredictedActions.Stamina;
    }

    public string WadeProbe()
    {
        foreach (var (_, p) in _players)
            if (p.IsOwn)
                return $"wading={(p.Wading ? 1 : 0)} wet={(p.Marks.Wet ? 1 : 0)} splashes={_fx?.Splashes ?? 0} rivers={Water.Rivers}";
        return "";
    }

    private void Reaction(ViewFrame f, in CombatEvent e, uint self)
    {
        // Counted before the lookups, so our reactions count even when the reaction id is unknown
        // or the target is not a wolf view.
        if (e.Attacker == self) _ownReactions++;
        var reaction = s_reactions.At((int)e.Reaction);
        if (reaction is null || !_wolves.TryGetValue(e.Target, out var wolf)) return;
        // The burst sits 0.6 m above the wolf's root.
        var at = wolf.Root.GlobalPosition + new Vector3(0f, 0.6f, 0f);
        var c = CastFx.ColourOf(reaction.Element);
        // A Reaction FxEvent is the only place its element connects to the bodies it burned, so
        // this is where the world answers it.
        f.Fx.Wave(at, ReactionWaveM, c, ReactionWaveSeconds);
        // The last argument marks sparks we caused ourselves.
        f.Fx.Spark(at, c, ReactionSparks, e.Attacker == self);
        f.Fx.Sound.Play(reaction.Sound, at);
    }

    /// <summary>Reactions you caused that landed.</summary>
    public int OwnReactions() => _ownReactions;

    /// <summary>Every rune's own word — the shared feed. <c>null</c> when the host has no such part.</summary>
    private RuneEventFeed RuneFeed => _host.Part<RuneFoodKeysPart>()?.Feed;

    private int HitsBy(uint id) => _hitsBy.TryGetValue(id, out var n) ? n : 0;

    /// <summary>Every rune spell's word — arc, dart, splash, and what landed (the shared feed).</summary>
    private void Casts(ViewFrame f) =>
        (_casts ??= new CastFx(this)).Update(f);

    /// <summary>What the rune casts are, while they are on the field — for the probe.</summary>
    public string CastProbe() => _casts?.Probe() ?? "casts=0 shapes=0 last=none bolts=0 arcs=0 rains=0 arrows=0";

    private void WolfHit(ViewFrame f, in CombatEvent e, WolfView wolf, uint self)
    {
        // Every attacker's hits are counted, our own included.
        _hitsBy[e.Attacker] = HitsBy(e.Attacker) + 1;
        // Our own hit confirms OUR swing; whether it was already shown from contact is for the
        // wolf to decide from what our body is awaiting.
        if (e.Attacker == self)
        {
            // If our own entity is not known yet, the hit counts as awaiting contact but not on
            // this wolf, and its position falls back to the wolf's.
            bool ownEntityKnown = _players.TryGetValue(self, out var ownRoot);
            wolf.ConfirmOwnHit(f, in e,
                !ownEntityKnown || ownRoot.AwaitsContact,
                ownEntityKnown && ownRoot.AwaitsContactOn(wolf),
                ownRoot?.Root.GlobalPosition ?? wolf.Root.GlobalPosition,
                // Straight from the equipped profile, and `null` until the profile arrives.
                ownRoot?.WeaponHitSound);
        }
        else wolf.OtherHit(f);
        // A held rune is applied after the hit itself has been shown on the wolf.
        if (RuneFeed?.HoldingStrike(e.Attacker, f.NowMs, f.Client.RuneDefs) is { } held)
            wolf.RuneHeld(f, held);
        // A lightning strike from an attacker holding a lightning imbue arcs from the body it met.
        if (e.Type == DamageType.Lightning && RuneFeed?.ImbueOf(e.Attacker, f.NowMs, f.Client.RuneDefs).Item1 is { DamageType: DamageType.Lightning } imbue)
            (_casts ??= new CastFx(this)).ImbueArc(f, imbue, wolf, Calrivan.ClientCore.Cosmetic.Roll(e.Attacker, (uint)e.AtMs));
    }

    /// <summary>Player <paramref name="id"/>'s rune-cast state, for the probe: whether its mend is
    /// glowing, how many embers it shows, and the shared feed's casts and ended mends so far.
    /// <c>"none"</c> if no such player.</summary>
    public string RuneProbe(int id)
    {
        if (!_players.TryGetValue((uint)id, out var p)) return "none";
        var feed = RuneFeed;
        return $"mend={(p.MendGlowing ? 1 : 0)} embers={p.MendEmbers}"
             + $" casts={feed?.Casts ?? 0} ended={feed?.MendsEnded ?? 0}";
    }

    /// <summary>Player <paramref name="id"/>'s shown imbue element and motes, for the probe —
    /// <c>imbue=-</c> when it has none.</summary>
    public string ImbueProbe(int id)
    {
        if (!_players.TryGetValue((uint)id, out var p)) return "none";
        return $"imbue={(p.ImbueShown?.ToString() ?? "-")} motes={(p.ImbueMotes ? 1 : 0)}";
    }

    /// <summary>What player <paramref name="id"/> holds in hand; empty if no such player.</summary>
    public string FoodInHand(int id)
    {
        if (!_players.TryGetValue((uint)id, out var p)) return "";
        return p.FoodInHand;
    }

    /// <summary>How many wolves are held by a stored rune right now, and the element of the first.</summary>
    public string RuneHoldProbe()
    {
        int held = 0; string kind = "-";
        foreach (var (_, wolf) in _wolves)
            if (wolf.RuneMarked) { if (held++ == 0) kind = wolf.RuneMarkKind.ToString(); }
        return $"held={held} kind={kind}";
    }

    /// <summary>Puts every living wolf in the hold of a stored rune of <paramref name="kind"/> for
    /// <paramref name="ms"/>. For the probe's screenshots.</summary>
    public void PreviewRuneHold(int kind, int ms)
    {
        foreach (var (_, wolf) in _wolves)
            if (wolf.Alive) wolf.PreviewHold(_host.NowMs, (DamageType)kind, ms);
    }

    /// <summary>How many player bodies are stippled, because they overlap the weapon's keep-out boxes.</summary>
    public int BodiesStippled { get; private set; }

    /// <summary>
    /// Steps every player's stipple toward shown or hidden, by whether it covers the weapon.
    /// </summary>
    private void StipplePlayers(ViewFrame f)
    {
        var keepOut = f.Fx.KeepOutBoxes;
        var cam = f.Fx.GetViewport()?.GetCamera3D();
        int over = 0;
        foreach (var (_, p) in _players)
        {
            // With no camera or no keep-out boxes nothing is on the weapon, so every stipple steps
            // back toward hidden.
            bool onSword = cam is not null && keepOut.Count > 0 && Overlaps(cam, p.Root.GlobalPosition, keepOut);
            p.Root.Stipple = WindRead.StippleStep(p.Root.Stipple, onSword, f.Dt);
            // A body still fading out counts as stippled until its stipple reaches 0.
            if (p.Root.Stipple > 0f) over++;
        }
        BodiesStippled = over;
    }

    /// <summary>
    /// Does the body's silhouette touch one of the weapon's own pixel rects, while none of it
    /// sits behind the camera?
    /// </summary>
    private static bool Overlaps(Camera3D cam, Vector3 feet, List<Rect2> boxes)
    {
        var head = feet + new Vector3(0f, PlayerHeightM, 0f);
        // UnprojectPosition gives misleading screen points for positions behind the camera, so a
        // body with either end behind it never counts as covering the weapon.
        if (cam.IsPositionBehind(feet) || cam.IsPositionBehind(head)) return false;
        var right = cam.GlobalBasis.X * PlayerHalfWidthM;
        // The rect starts empty at one foot corner and grows to take in all four projected
        // corners, so it covers the body as a flat card facing the camera.
        var body = new Rect2(cam.UnprojectPosition(feet - right), Vector2.Zero)
            .Expand(cam.UnprojectPosition(feet + right))
            .Expand(cam.UnprojectPosition(head - right))
            .Expand(cam.UnprojectPosition(head + right));
        foreach (var k in boxes)
            if (body.Intersects(k)) return true;
        return false;
    }

    private void SeeThrough(GameClient client)
    {
        // Without a client there is no own body, and the hole is switched off.
        PlayerView own = client is null ? null : _players.TryGetValue(client.Self, out var p) ? p : null;
        if (own is not null && own.Ready)
        {
            var head = own.Root.GlobalPosition + new Vector3(0, 1.0f, 0); // neck at Player::NECK_HEIGHT_M.
            // A w of 1 switches the hole on, and the zero vector below switches it off.
            RenderingServer.GlobalShaderParameterSet(s_seeThrough, new Vector4(head.X, head.Y, head.Z, 1.0f));
            // Our own body and our party's wear the hole; everyone else does not.
            foreach (var (_, body) in _players)
                body.Root.Silhouette = body.IsOwn || InParty(client, body.Id);
            Calrivan.Client.World.SeeThroughMarks.Sync();
            _seeThroughOn = true;
            return;
        }
        // The global parameter is cleared only on the frame the hole turns off, not every frame it
        // stays off.
        if (_seeThroughOn)
        {
            RenderingServer.GlobalShaderParameterSet(s_seeThrough, Vector4.Zero);
        }
        _seeThroughOn = false;
    }

    private static bool InParty(GameClient client, uint entity)
    {
        // A member slot holding the sentinel is empty and never matches.
        foreach (var m in client.PartyMembers)
            if (m.Entity == entity && m.Entity != NothingPierced) return true;
        return false;
    }

    /// <summary>Whether the own body holds still: always without prediction, and otherwise
    /// when <see cref="HoldOwnBody"/> says so.</summary>
    private bool OwnBodyWaits(GameClient client) =>
        !client.HasPrediction
        || (HoldOwnBody?.Invoke() ?? false);

    /// <summary>True while the own body must wait instead of simulating.</summary>
    public Func<bool> HoldOwnBody { get; set; }

    /// <summary>True while the surfaces must not be updated. Called once per frame — a live
    /// callback, because the answer changes inside a frame.</summary>
    public Func<bool> HoldSurfaces { get; set; }

    /// <summary>SURFACES — the simulation returns the strips and this turns them into quads,
    /// created on the first frame that has any.</summary>
    private void Surfaces(ViewFrame f, GameClient client)
    {
        // While held, surfaces are neither created nor updated.
        if (HoldSurfaces?.Invoke() ?? false) return;
        if (_surfaces is null)
        {
            // The view is created on the first frame that has strips and kept from then on.
            if (client.SurfaceStripCount == 0) return;
            _surfaces = new SurfaceView(this, f.Kit, WorldSpace.ToScene);
        }
        _surfaces.Update(client.SurfaceStrips,
            (long)client.SurfaceUpdates << 20 | (uint)client.SurfaceStripCount, f.NowMs, f.Height);
    }

    /// <summary>What this body IS in the world: its marks, and the surface wear that renders them.</summary>
    public string BodyProbe(int id)
    {
        if (!_players.TryGetValue((uint)id, out var p)) return "none";
        var (tar, wet, rot, _) = p.Root.SurfaceLook;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"under={p.Marks.Under.ToString().ToLowerInvariant()} " +
            $"tar={tar:F2} wet={wet:F2} rot={rot:F2} burns={p.Marks.Burns} trudge={p.Trudge:F2}");
    }
    public string SurfaceProbe() => _surfaces?.Probe() ?? "tiles=0 tar=0 fire=0 water=0 rot=0 flames=0 ending=0 steam=0 embers=0";

    // ThreatWatch owns the wind-up rising edge and the target-cue count; ThreatEdges draws the rim.
    public int TargetCues => _threatWatch.Fired;

    public string ThreatProbe() =>
        $"cues={_threatWatch.Fired} winding={_ownWindUp} threats={_threats.Count} edges={_edges?.Shown ?? 0} edges_winding={_edges?.ShownWinding ?? 0} head={_edges?.HeadShown ?? false} hits_from={HitsFrom} at={_edges?.Describe() ?? ""}";

    private void Threats(ViewFrame f, GameClient client)
    {
        // Threat state is rebuilt from scratch each frame from the latest samples.
        _threatWatch.Begin();
        _threats.Clear();
        _ownWindUp = false;
        _ownUnguardable = false;
        _ownBig = false;
        RemoteSample s = default;
        long stamp = default;
        foreach (var (_, w) in _wolves)
        {
            if (!w.Alive || !client.TryLatest(w.Id, out s, out stamp)) continue;
            var t = ThreatWatch.Of(in s, client.Self);
            if (t == Threat.None) continue;
            _threats.Add((w.Root.GlobalPosition, t));
            // Only wind-ups raise the own-threat flags and cues. Other threats are just drawn as
            // edges.
            if (!ThreatWatch.WindsUp(t)) continue;
            _ownWindUp = true;
            _ownUnguardable |= t == Threat.Unguardable;
            _ownBig |= ThreatWatch.Big(in s);
            // A cue fires only for a wind-up that is new by monster id and strike tick, so one
            // wind-up gives one cue.
            if (_threatWatch.NewWindUp(w.Id, GameClient.StrikeTick(ref s))) TargetCue(f);
        }
        // Sweep runs after every monster has been seen this frame.
        _threatWatch.Sweep();
        // Edges and the cue age advance even when we have no own body.
        HitEdges(f.Dt);
        _cueAge += f.Dt;
        var own = f.Own;
        if (own is null) return;
        if (_edges is null) { _edges = new ThreatEdges(); AddChild(_edges); }
        // The cue rides above the head, and only while something is winding up on us.
        var head = own.Root.GlobalPosition + Vector3.Up * CueHeadM;
        // The cue shows only while something winds up on us, and snaps in from the last cue's
        // reset.
        float cue = _ownWindUp ? ViewMath.Snap(_cueAge, CueOvershoot) : 0f;
        _edges.Set(_threats, own.Root.GlobalPosition, f.NowMs / 1000f,
            f.Fx.Feel.ThreatEdges, head, cue, _ownUnguardable, _ownBig);
    }

    private void TargetCue(ViewFrame f)
    {
        // The age resets even without an own body, so the next shown cue starts its snap afresh.
        _cueAge = 0f;
        var own = f.Own;
        if (own is null) return;
        f.Fx.Sound.Play("target_warn", own.Root.GlobalPosition);
        f.Fx.Ring(own.Root.GlobalPosition + Vector3.Up * CueHeadM, ThreatEdges.WindColour);
    }
}
