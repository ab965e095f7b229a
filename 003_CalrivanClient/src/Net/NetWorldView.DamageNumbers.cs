using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Calrivan.ClientCore;
using Calrivan.Client.Net.Marks;
using Calrivan.Client.Net.Views;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using PBody = Calrivan.World.Ports.MonsterState;

namespace Calrivan.Client.Net;

/// <summary>
/// The world the server simulates, drawn.
/// </summary>
public partial class NetWorldView : Node3D
{
    /// <summary>Numbers the effects moved off a winding-up body.</summary>
    public int NumbersMoved => _fx?.NumbersKeptOff ?? 0;

    /// <summary>
    /// Numbers not shown: an enemy wind-up draws alone for its length.
    /// </summary>
    public int NumbersHidden { get; private set; }

    /// <summary>Affinity words shown: weak and resist.</summary>
    public int AffinityWords { get; private set; }

    /// <summary>How many times fire newly came within range while the player held the bow.</summary>
    public int FireNearBow { get; private set; }

    /// <summary>Slow frames counted.</summary>
    public int Hitches { get; private set; }

    static StandardMaterial3D Flat(Color c) => new()
    {
        AlbedoColor = c,
        Roughness = 0.9f,
    };

    Vector3 Place(uint id, in RemoteSample s, bool own)
    {
        if (!_placeholders.TryGetValue(id, out var ph))
        {
            // Kind 2 is a monster. Any other kind gets a player capsule.
            var node = new Node3D { Name = s.Kind == 2 ? $"Monster{id}" : $"Player{id}" };
            var mesh = new MeshInstance3D();
            if (s.Kind == 2)
            {
                mesh.Mesh = new BoxMesh { Size = new Vector3(0.6f, 0.9f, 1.4f) };
                mesh.Position = new Vector3(0, 0.45f, 0);
            }
            else
            {
                mesh.Mesh = new CapsuleMesh { Radius = 0.32f, Height = 1.7f };
                mesh.Position = new Vector3(0, BackShare, 0);
            }

            node.AddChild(mesh);
            AddChild(node);
            ph = new Placeholder(node, mesh);
            _placeholders[id] = ph;
        }

        // Stamps the placeholder as present on this tick.
        ph.Seen = _tick;
        ph.Node.Position = WorldSpace.ToScene(s.X, s.Y);
        // Monsters send a heading, players one of eight directions.
        var yaw = s.Kind == 2
            ? ViewMath.YawOfHeading(s.Facing)
            : ViewMath.YawOfOctant(s.Facing);
        ph.Node.Rotation = new Vector3(0, yaw, 0);
        var mat = own ? _ownMat : _otherMat;
        if (s.Kind == 2)
        {
            // A monster's state is the low three bits of Flags.
            var state = (PBody)(byte)(s.Flags & 0b111);
            // Out of the simulation reads as gone when it is presented plainly.
            ph.Node.Visible = state != PBody.Dead;
            mat = state == PBody.WindUp ? _windUpMat : _monsterMat;
        }

        ph.Mesh.MaterialOverride = mat;
        return ph.Node.Position;
    }

    void DamageNumber(ViewFrame f, in CombatEvent e, uint self)
    {
        if (!f.Fx.Feel.DamageNumbers)
        {
            return;
        }

        // Yours if you dealt it or took it.
        var own = e.Attacker == self || e.Target == self;
        string text;
        Color colour;
        int size;
        Vector3 head;
        switch (e.Outcome)
        {
            // A swing landing on a monster applies only while the target is a known monster.
            // Otherwise no case below matches and the event is dropped.
            case CombatOutcome.Hit or CombatOutcome.Kill
                when _wolves.TryGetValue(e.Target, out var wolf):
                // A miss is no event at all -- not a zero-damage line.
                if (e.Damage <= 0 && !e.Immune)
                {
                    return;
                }

                head = wolf.Root.GlobalPosition
                    + new Vector3(0, (wolf.Entry.Rig?.Height ?? 1.4f) + 0.2f, 0);
                if (e.Immune)
                {
                    text = Text("combat.immune");
                    colour = SaveColour;
                    size = 20;
                    ImmuneShown++;
                }
                else
                {
                    // Invariant culture keeps the digits the same in every locale.
                    text = e.Damage.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    colour = e.Crit ? CritColour : e.Type == DamageType.Physical ? OwnHitColour : CastFx.ColourOf(e.Type, false);
                    // A crit on a weakness is 28 + 6 + 6 = 40. A plain hit into a resist is
                    // 28 - 6 = 22.
                    size = 28 + (e.Crit ? 6 : 0) + AffinitySize(e.Affinity);
                    if (e.Crit)
                    {
                        text += "!";
                    }

                    if (own)
                    {
                        AffinityWord(f, in e, head);
                    }
                }

                break;
            case CombatOutcome.Struck or CombatOutcome.Guarded or CombatOutcome.PerfectGuard or CombatOutcome.Dodged
                or CombatOutcome.CleanDodge or CombatOutcome.Warded:
            {
                if (!_players.TryGetValue(e.Target, out var player))
                {
                    return;
                }

                head = player.Root.GlobalPosition + new Vector3(0, 2.0f, 0);
                if (e.Damage > 0)
                {
                    text = e.Damage.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    colour = HurtColour;
                    size = 28;
                }
                else
                {
                    // Your own perfect block shows no guard word here while the feel setting for
                    // perfect-guard text is on.
                    if (e.Outcome == CombatOutcome.PerfectGuard && e.Target == self
                        && f.Fx.Feel.PerfectGuardText)
                    {
                        return;
                    }

                    text = Text(e.Outcome switch
                    {
                        CombatOutcome.Dodged or CombatOutcome.CleanDodge => "combat.dodge",
                        CombatOutcome.Warded => "combat.ward",
                        CombatOutcome.Struck => "combat.hit",
                        _ => "combat.guard",
                    });
                    colour = SaveColour;
                    size = 20;
                }

                break;
            }
            default:
                return;
        }

        // Others' numbers are 60% opaque and three-quarter size, rounded down: 28 becomes 21, 20
        // becomes 15.
        if (!own)
        {
            colour.A = 0.6f;
            size = size * 3 / 4;
        }

        Emit(f, in e, own, head, text, colour, size);
        _numbersShown++;
        _lastNumber = $"{e.Outcome}:{text}:{(own ? "own" : "other")}";
    }

    /// <summary>
    /// One damage number, shown once: a run of plain hits on the same target merges into one
    /// number that counts up.
    /// </summary>
    void Emit(ViewFrame f, in CombatEvent e, bool mine, Vector3 at, string text, Color colour, int size)
    {
        // Someone else's plain hit on a winding-up monster shows no number: the wind-up draws alone.
        if (!mine && e.Outcome == CombatOutcome.Hit
            && _wolves.TryGetValue(e.Target, out var winding) && winding.WindingUp && winding.Alive)
        {
            NumbersHidden++;
            return;
        }

        // Only plain hits merge; crits and immune words always stand alone. Your own
        // physical hits never merge, so each swing shows its own number, while others' hits and
        // your non-physical damage count up.
        var merges = e.Outcome == CombatOutcome.Hit
            && !e.Crit && !e.Immune && (!mine || e.Type != DamageType.Physical);
        // Packs the target id above a one-bit own flag, so your numbers and others' numbers on one
        // target merge separately: target 5 gives 11 for yours and 10 for others'. Shifting as
        // ulong keeps all 32 bits of the id.
        var key = ((ulong)e.Target << 1) | (mine ? 1UL : 0UL);
        // When MergeNumber takes the damage into a live number, nothing new is placed and no slot
        // is used.
        if (merges && f.Fx.MergeNumber(key, e.Damage))
        {
            return;
        }

        var position = Place(f, at);
        if (merges)
        {
            f.Fx.NumberMerging(key, position, e.Damage, colour, size);
        }
        else
        {
            f.Fx.Number(position, text, colour, size);
        }
    }

    /// <summary>Staggered along the camera's right so back-to-back numbers don't stack.</summary>
    Vector3 Place(ViewFrame f, Vector3 at)
    {
        // Slots cycle 0, 1, 2, giving offsets of -0.28, 0 and +0.28 along the camera's right.
        var offset = ((_numberSlot++ % 3) - 1) * 0.28f;
        var camera = f.Fx.GetViewport()?.GetCamera3D();
        // Without a camera, world right stands in for camera right.
        var right = camera != null ? camera.GlobalBasis.X : Vector3.Right;
        return at + (right * offset);
    }

    /// <summary>Keep-out boxes for numbers: winding-up bodies, by a silhouette + margin bound.</summary>
    void KeepOutBoxes(ViewFrame f)
    {
        var boxes = f.Fx.KeepOutBoxes;
        boxes.Clear();
        var camera = f.Fx.GetViewport()?.GetCamera3D();
        if (camera == null)
        {
            return;
        }

        var right = camera.GlobalBasis.X;
        foreach (var w in f.Wolves)
        {
            if (w.WindingUp && w.Alive)
            {
                var at = w.Root.GlobalPosition;
                // The rig height, scaled, sets the box. With height 2 and scale 1, margin is 0.9
                // and the top sits at 3.0. With no rig, the height is 1.4.
                var radius = (w.Entry.Rig?.Height ?? 1.4f) * w.Root.Scale.Y;
                var margin = Mathf.Max(0.5f, 0.45f * radius);
                var head = at + new Vector3(0f, radius * 1.5f, 0f);
                // A corner behind the camera would not project to a usable screen point, so the
                // whole body gets no box.
                if (camera.IsPositionBehind(at) || camera.IsPositionBehind(head))
                {
                    continue;
                }

                // Starts as a zero-size rect at one corner and grows to cover the other three.
                var box = new Rect2(camera.UnprojectPosition(at - (right * margin)), Vector2.Zero);
                box = box.Expand(camera.UnprojectPosition(at + (right * margin)));
                box = box.Expand(camera.UnprojectPosition(head - (right * margin)));
                boxes.Add(box.Expand(camera.UnprojectPosition(head + (right * margin))));
            }
        }
    }

    /// <summary>How much an affinity grows or shrinks a damage number.</summary>
    static int AffinitySize(DamageAffinity a) => a switch
    {
        DamageAffinity.Weak => 6,
        DamageAffinity.Resists => -6,
        _ => 0,
    };

    void AffinityWord(ViewFrame f, in CombatEvent e, Vector3 at)
    {
        // One affinity word per target inside AffinityWordMs. A hit on another target shows its
        // word at once and takes over the window.
        if (e.Affinity == DamageAffinity.Normal
            || (_affinityTarget == e.Target && f.NowMs - _affinityAtMs < AffinityWordMs))
        {
            return;
        }

        _affinityTarget = e.Target;
        _affinityAtMs = f.NowMs;
        var key = e.Affinity == DamageAffinity.Weak ? "combat.weak" : "combat.resist";
        f.Fx.Text(at + new Vector3(0, 0.45f, 0), Text(key), CastFx.ColourOf(e.Type, false), 0.9f, AffinityTextSize);
        AffinityWords++;
    }

    /// <summary>Immune words shown.</summary>
    public int ImmuneShown { get; private set; }

    /// <summary>What the damage-number window held: the shown count and whether any were alive.</summary>
    public string DamageNumberText() =>
        $"shown={_numbersShown} alive={_fx?.NumbersAlive() ?? 0} last={_lastNumber} affinity={AffinityWords}";

    void CleanDodge(ViewFrame f, in CombatEvent e, uint self)
    {
        // A clean dodge is a player's own action, so the player who dodged rides as the attacker.
        // It flashes for everyone, but only your own clean dodges count and play the sound.
        if (!_players.TryGetValue(e.Attacker, out var dodger))
        {
            return;
        }

        dodger.Root.Flash();
        var at = dodger.Root.GlobalPosition + new Vector3(0, 0.9f, 0);
        f.Fx.Ring(at, new Color(0.92f, 0.97f, 1f, 1f));
        f.Fx.Spark(at, new Color(1f, 1f, 1f, 1f), 18, e.Attacker == self);
        if (e.Attacker != self)
        {
            return;
        }

        _ownCleanDodges++;
        f.Fx.Sound.Play("clean_dodge", dodger.Root.GlobalPosition);
    }

    /// <summary>Own-player clean dodges.</summary>
    public int OwnCleanDodges() => _ownCleanDodges;

    /// <summary>Wind-ups the boundary labeled unguardable.</summary>
    public int UnguardableSeen => _frame?.UnguardableWindUps ?? 0;

    /// <summary>Second beats judged this snapshot set.</summary>
    public int SecondBeatsSeen() => _frame?.SecondBeats ?? 0;

    /// <summary>
    /// Boss continuity signals for a visiting probe: big-wind-up and phase-shift counts plus
    /// the drawn phase flash and the boss's position.
    /// </summary>
    public string BossCuesSeen(string species)
    {
        var sb = new StringBuilder($"big={_frame?.BigWindUps ?? 0} shifts={_frame?.BossPhaseShifts ?? 0} immune={ImmuneShown}");
        var client = _client;
        if (client == null)
        {
            return sb.ToString();
        }

        var wanted = ContentId.Hash(species);
        foreach (var w in _wolves.Values)
        {
            if (!client.TrySpecies(w.Id, out var sp) || sp != wanted)
            {
                continue;
            }

            if (w.Show == null || !client.TryLatest(w.Id, out var s, out _))
            {
                continue;
            }

            sb.Append(FormattableString.Invariant(
                $" hp={s.Hp} phase={w.Show.Phase} flash={w.PhaseFlashShown:F2} at={s.X},{s.Y}"));
        }

        return sb.ToString();
    }

    void DoorFades(GameClient client)
    {
        // Each new fade is acted on once, by comparing counts. If several arrive between frames,
        // only the last one plays.
        if (client.DoorFadesReceived == _doorFadesSeen || client.LastDoorFade is not { } d)
        {
            return;
        }

        _doorFadesSeen = client.DoorFadesReceived;
        if (_players.TryGetValue(d.Entity, out var player))
        {
            // Ticks to seconds at 20 ms each: 25 ticks fade over 0.5 s.
            player.DoorOut(d.Ticks * 20 / 1000f);
        }
    }

    /// <summary>Whether the body stands near any of the zone's doors, handed to the view's door frame.</summary>
    void DoorFrame(ViewFrame f, PlayerView view, in RemoteSample s)
    {
        var nearDoor = false;
        foreach (var door in f.Client.Zone.Doors)
        {
            var d = door;
            // The door is copied because SideNear takes it by ref, and the foreach variable cannot
            // be passed that way. A default result means no side is near.
            nearDoor |= DoorRules.SideNear(ref d, s.X, s.Y, 2000) != default;
        }

        view.DoorFrame(s.Warp, nearDoor, DoorArriveSeconds, f.Dt);
    }

    /// <summary>The door fade a player shows, for probes.</summary>
    public string DoorProbe(int id)
    {
        if (!_players.TryGetValue((uint)id, out var v))
        {
            // An unknown id gives an empty string.
            return "";
        }

        return $"door={v.DoorFade.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    void ArrowCaught(ViewFrame f, Vector3 at)
    {
        _arrowsCaught++;
        f.Fx.Spark(at, ArrowView.EmberColour, 14, false);
        f.Fx.Sound.Play("fire_arrow", at);
    }

    /// <summary>Fire watches run on their own cadence, not every frame.</summary>
    void WatchFireForBow(GameClient client)
    {
        // Nothing is checked until the frame counter reaches the cadence, and then it restarts
        // from zero.
        if (++_fireHintFrame < FireHintEveryFrames)
        {
            return;
        }

        _fireHintFrame = 0;
        var near = client.HasPrediction && client.PredictedActions.Weapon == Weapon.Bow
            && FireWithin(client, FireHintRangeMm);
        // Counts only the step from not near to near, so standing beside fire counts once.
        if (near && !_fireNear)
        {
            FireNearBow++;
        }

        _fireNear = near;
    }

    static bool FireWithin(GameClient client, int rangeMm)
    {
        var x = client.Predicted.X;
        var y = client.Predicted.Y;
        for (var dz = -rangeMm; dz <= rangeMm; dz += 1000)
        {
            for (var dx = -rangeMm; dx <= rangeMm; dx += 1000)
            {
                // The squares are taken as long so a large millimetre range cannot overflow int.
                // The probe is a 1000 mm grid clipped to a circle: a range of 3000 checks 7 by 7
                // points, less the corners outside the radius.
                if ((long)dx * dx + (long)dz * dz <= (long)rangeMm * rangeMm
                    && client.SurfaceAt(x + dx, y + dz) == SurfaceType.Fire)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public int ArrowsCaught() => _arrowsCaught;

    /// <summary>Arms the burst tracer.</summary>
    public void StartCombatTrace() => CombatTrace.Start();

    /// <summary>Stops the tracer.</summary>
    public void StopCombatTrace() => CombatTrace.Stop();

    /// <summary>Span-format capture of the burst (empty: nothing since the last drain, disarmed).</summary>
    public string CombatTraceDrain() => CombatTrace.Drain();

    static void TraceConfirm(in CombatEvent e, uint self)
    {
        // ms -> the simulation's integer tick base, floored.
        var judgedTick = e.AtMs / 20 - 1;
        CombatTrace.Mark("confirm",
            FormattableString.Invariant($"outcome={e.Outcome} at_ms={e.AtMs} judged_tick={judgedTick} damage={e.Damage} side={(e.Attacker == self ? "dealt" : "taken")}"));
    }

    /// <summary>Frame probe: the local body's tick, timing, pose, feet and screen facts of the
    /// newest frame. Empty until predicted.</summary>
    public Godot.Collections.Dictionary FrameLabSample()
    {
        var d = new Godot.Collections.Dictionary();
        var c = _host.Client;
        if (c == null || !c.HasPrediction)
        {
            return d;
        }

        // If several bodies are marked own, the last one wins. With none, the sample stays empty.
        PlayerView own = null;
        foreach (var p in _players.Values)
        {
            if (p.IsOwn) own = p;
        }
        if (own == null) return d;

        var ms = _host.NowMs;
        d["tick"] = c.NextTick;
        d["zone_id"] = c.ZoneId;
        d["input_lag"] = c.InputLagTicks;
        d["now_ms"] = ms;
        d["render_ms"] = c.RenderTime(ms);
        d["threat_ms"] = c.ThreatTime(ms);
        d["state"] = own.Root.State;
        d["state_t"] = own.Root.StateTime;
        d["hitstop"] = _fx?.InHitstop ?? false;
        d["anim_rate"] = _fx?.AnimRate ?? 1f;
        d["x_mm"] = c.Predicted.X;
        d["y_mm"] = c.Predicted.Y;
        d["dt"] = GetProcessDeltaTime();
        d["yaw"] = own.Root.GlobalRotation.Y;
        d["target_yaw"] = own.TurnTarget;
        d["rots"] = LabTurns(own.Root, false);
        d["keyed"] = LabTurns(own.Root, true);
        d["handovers"] = own.Root.Handovers;
        d["handover_w"] = own.Root.HandoverWeight;
        d["starts"] = OwnActionStarts();
        d["bones"] = LabPose(own.Root);
        d["arrows"] = LabArrows(c);
        var target = NearestLiveMonster(own.Root.GlobalPosition);
        if (target != null)
        {
            d["target_mm"] = new Godot.Collections.Array { target.SampleX, target.SampleY, target.BodyRadiusMm(c) };
        }

        d["body"] = own.Root.GlobalPosition;
        var feet = own.Root.DrawnFeet();
        if (feet != null)
        {
            d["feet"] = new Godot.Collections.Dictionary { ["foot.L"] = feet[0], ["foot.R"] = feet[1] };
        }

        d["locks"] = new Godot.Collections.Array { own.Root.FootLocked(0), own.Root.FootLocked(1), own.Root.FeetPlanted };
        if (own.Root.FeetPlanted)
        {
            d["clip_feet"] = new Godot.Collections.Dictionary { ["foot.L"] = own.Root.ClipFoot(0), ["foot.R"] = own.Root.ClipFoot(1) };
            d["foot_targets"] = new Godot.Collections.Dictionary { ["foot.L"] = own.Root.FootTarget(0), ["foot.R"] = own.Root.FootTarget(1) };
        }

        d["lock_releases"] = own.Root.LockReleases;
        d["travel_lead"] = own.Root.TravelLead;
        d["travel_gap"] = own.TravelGap;
        d["stretch"] = new Godot.Collections.Array { own.Root.LegStretch(0), own.Root.LegStretch(1) };
        // Without a camera the sample ends here with no screen facts.
        var probedCamera = GetViewport()?.GetCamera3D();
        if (probedCamera == null)
        {
            return d;
        }

        d["screen"] = probedCamera.UnprojectPosition(own.Root.GlobalPosition);
        var pt = NearestLiveMonster(own.Root.GlobalPosition);
        if (pt != null)
        {
            d["target_screen"] = probedCamera.UnprojectPosition(pt.Root.GlobalPosition);
        }

        return d;
    }

    Godot.Collections.Array LabArrows(GameClient c)
    {
        var list = new Godot.Collections.Array();
        if (_frame == null)
        {
            return list;
        }

        // The buffer matches _arrowSamples in length, and only the first arrowsNow entries are
        // filled.
        var buf = new ArrowSample[_arrowSamples.Length];
        var arrowsNow = c.ArrowsAt(_frame.RenderMs, buf);
        for (var i = 0; i < arrowsNow; i++)
        {
            // Only your own arrows are listed.
            if (!buf[i].Own)
            {
                continue;
            }
            list.Add(FormattableString.Invariant($"{buf[i].Key} {buf[i].X} {buf[i].Y} {(buf[i].Predicted ? 1 : 0)} {(int)buf[i].Attack}"));
        }
        return list;
    }

    static Godot.Collections.Dictionary LabPose(CharacterActor actor)
    {
        var d = new Godot.Collections.Dictionary();
        var sk = actor.Skeleton;
        if (sk == null)
        {
            return d;
        }

        foreach (var name in LabBones)
        {
            var i = actor.FindBone(name);
            if (i >= 0)
            {
                // Bone pose is local to the skeleton, so the skeleton's transform brings it into
                // world space.
                var tip = sk.GlobalTransform * sk.GetBoneGlobalPose(i).Origin;
                d[name] = tip;
            }
        }
        return d;
    }

    static Godot.Collections.Dictionary LabTurns(CharacterActor actor, bool keyed)
    {
        var d = new Godot.Collections.Dictionary();
        foreach (var name in LabTurnBones)
        {
            var i = actor.FindBone(name);
            if (i >= 0)
            {
                var q = actor.LabRotation(i, keyed);
                d[name] = new Godot.Collections.Array { q.X, q.Y, q.Z, q.W };
            }
        }
        return d;
    }

    WolfView NearestLiveMonster(Vector3 from)
    {
        WolfView best = null;
        var bestDist = float.MaxValue;
        foreach (var w in _wolves.Values)
        {
            // Dead monsters are skipped, and on equal distance the first one found stays.
            var d = w.Root.GlobalPosition.DistanceSquaredTo(from);
            if (w.Alive && d < bestDist)
            {
                best = w;
                bestDist = d;
            }
        }

        return best;
    }

    /// <summary>A player's equipped slots as the screen shows them: "layer=Wool Vest,feet=Tall Boots".</summary>
    public string PlayerWornText(int id) =>
        _players.TryGetValue((uint)id, out var v) ? v.WornText() : "";

    static Calrivan.Protocol.WornGear OwnWorn(GameClient client)
    {
        var w = default(Calrivan.Protocol.WornGear);
        // Only slots 3 to 8 are copied. The rest stay default.
        for (var i = 3; i < 9; i++)
        {
            w.Set(i, client.OwnGear[i].Def);
        }

        return w;
    }

    void Hazards(ViewFrame f, GameClient client)
    {
        // Built on the first frame that needs it and kept after that.
        _hazards ??= new HazardView(this, f.Kit.Swatches);
        _hazards.Update(client.Hazards, f.ThreatMs, f.Height);
    }

    /// <summary>What the hazards soak probes: count, kinds, radii.</summary>
    public string HazardProbe() => _hazards?.Probe() ?? "count=0 kinds= radius_mm= pulses=0";

    /// <summary>Counts slow frames and prints each one's cause.</summary>
    void WatchHitches()
    {
        _frameCost = _hitchMeter.Sample(GetTree(), _fx?.InHitstop ?? false);
        // Ordinary frames are sampled but not counted or printed.
        if (!FrameHitch.IsHitch(in _frameCost))
        {
            return;
        }

        Hitches++;
        GD.Print(FrameHitch.Line(in _frameCost));
    }

    /// <summary>The last frame's cost row, with its cause.</summary>
    public Godot.Collections.Dictionary HitchSample()
    {
        var w = _frameCost;
        return new Godot.Collections.Dictionary
        {
            ["frame_ms"] = w.FrameMs,
            ["process_ms"] = w.ProcessMs,
            ["pipelines"] = w.Pipelines,
            ["gc"] = w.GcCollections,
            ["gc2"] = w.Gc2,
            ["gc_pause_ms"] = w.GcPauseMs,
            ["stream_ms"] = w.StreamMs,
            ["hitstop"] = w.Hitstop,
            ["cause"] = FrameHitch.Tag(in w),
            ["canvas"] = _hitchMeter.LastKinds.Canvas,
            ["mesh"] = _hitchMeter.LastKinds.Mesh,
            ["surface"] = _hitchMeter.LastKinds.Surface,
            ["draw"] = _hitchMeter.LastKinds.Draw,
        };
    }

    /// <summary>Hits a monster scored on you.</summary>
    public int HitsFrom { get; private set; }

    void HitFrom(in CombatEvent e, uint self)
    {
        // Only strikes that land on you count, and only from a known monster.
        if (e.Target != self || e.Outcome != CombatOutcome.Struck)
        {
            return;
        }

        if (!_wolves.ContainsKey(e.Attacker))
        {
            return;
        }

        HitsFrom++;
        // A repeat hit restarts the window instead of raising a second arrow.
        for (var i = 0; i < _hitsFrom.Count; i++)
        {
            if (_hitsFrom[i].Item1 == e.Attacker)
            {
                // Sets that attacker's time back to zero.
                _hitsFrom[i] = (e.Attacker, 0f);
                return;
            }
        }

        _hitsFrom.Add((e.Attacker, 0f));
    }
}
