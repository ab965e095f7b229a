using System;
using System.Collections.Generic;
using Godot;
using Calrivan.ClientCore;
using Calrivan.World.Ports;
using CombatEvent = Calrivan.Protocol.CombatEvent;
using CombatOutcome = Calrivan.Protocol.CombatOutcome;

namespace Calrivan.Client.Net.Views;

/// <summary>One monster, as the running game shows it.</summary>
public sealed class WolfView
{
    /// <summary>How long a downed body stays visible, in seconds.</summary>
    public const float CorpseSeconds = 4f;

    const float ProwlClipSpeed = 2.4f;

    public WolfView(Node3D parent, uint id, ActorKit kit, MonsterViews.Entry entry)
    {
        _parent = parent;
        Id = id;
        Entry = entry;

        Root = new CharacterActor
        {
            Name = $"Monster{id}",
            ClockedLoops = true,
        };
        parent.AddChild(Root);
        // The body is made here too, because Setup can fail below and return early, and Update
        // still uses it. It is made again once the tree exists, since TurnsOnSpot reads Root.
        _body = new MonsterBody(entry.Motion ?? MonsterMotion.Wolf, turnsOnSpot: false);
        _life = new MonsterLife(id, entry.Motion ?? MonsterMotion.Wolf);

        var overlay = kit.Swatch(entry.GlowSwatch, new Color(0.83f, 0.49f, 1f, 1f));
        if (!Root.Setup(kit, entry.Model, null, overlay, BaseGlow))
        {
            // Ready stays false, and both gait paces stay 0, so Move falls back to the fixed
            // blend.
            return;
        }

        Root.SetBoneNames(kit.BonesFor(entry.Model));

        // A boss keeps its entry scale; other monsters also take their life's size. The gait paces
        // and the trail below read this scale, so it must be set first.
        Root.Scale = Vector3.One * entry.Scale * (entry.Rig?.Boss is null ? _life.Size : 1f);
        // The trail length depends on Root.Scale, so this follows the scaling.
        OnStance();

        if (entry.Rig is { } rig)
        {
            var windClips = new List<string>();
            foreach (var action in rig.Actions.Values)
            {
                windClips.Add(action.Wind);
                // The phase-three variant of each windup is always listed, whether or not the
                // model has it.
                windClips.Add(action.Wind + "_p3");
                if (action.Recover is not null)
                {
                    windClips.Add(action.Recover);
                }
                if (action.P3 is not null)
                {
                    windClips.Add(action.P3);
                }
            }

            Root.BuildTree(
                kit.ClipsFor(entry.Model),
                rig.Idle,
                rig.Move,
                windClips,
                run: rig.Run
            );
            _show = new MonsterActionShow(parent, this, rig, entry.Species);
            if (rig.Boss is not null)
            {
                _card = new BossNameCard();
                Root.AddChild(_card);
            }
        }
        else
        {
            Root.BuildTree(
                kit.ClipsFor(entry.Model),
                "idle",
                "prowl",
                System.Array.Empty<string>(),
                run: "gallop"
            );
        }
        _body = new MonsterBody(
            entry.Motion ?? MonsterMotion.Wolf,
            turnsOnSpot: MonsterBody.TurnsOnSpot(Root, entry.Rig?.Move)
        );

        var clips = kit.ClipsFor(entry.Model);
        _walkClip = MonsterGait.ClipSpeed(
            clips,
            entry.Rig?.Move ?? "prowl",
            entry.Rig?.MoveClipSpeed ?? ProwlClipSpeed,
            Root.Scale.X
        );
        _runClip = MonsterGait.ClipSpeed(
            clips,
            entry.Rig?.Run ?? "gallop",
            entry.Rig?.RunClipSpeed ?? 5.5f,
            Root.Scale.X
        );
        Ready = true;
    }

    /// <summary>The rig's action show. Null when the monster has no rig.</summary>
    public MonsterActionShow? Show => _show;

    /// <summary>The live-hit body, made on first use.</summary>
    public LiveHitArea LiveHit => _liveHit ??= new LiveHitArea(_parent);

    /// <summary>
    /// What the live-hit body currently shows, together with the tick it covers to; (0, -1) when
    /// there is none.
    /// </summary>
    public (int Shown, int LiveTick) LiveHitNow =>
        _liveHit is { } l ? (l.Shown, l.LiveTick) : (0, -1);

    /// <summary>The boss name card; null for a monster that isn't a boss.</summary>
    public BossNameCard? Card => _card;

    public uint Id { get; }

    public bool Ready { get; }

    public int Seen { get; set; }

    public int SampleX { get; private set; }

    public int SampleY { get; private set; }

    public bool Alive { get; private set; }

    public MonsterState State { get; private set; }

    public bool Acting => _show is { Busy: true };

    public long StrikeMs => _show?.PendingStrikeMs ?? Never;

    /// <summary>The body's radius in mm, looked up by species once it is known; 400 until then.</summary>
    public int BodyRadiusMm(GameClient client)
    {
        // A radius of 0 reads as "not known yet", so the lookup runs again and 400 is reported
        // until a non-zero radius arrives.
        if (_bodyRadiusMm == 0 && client.TrySpecies(Id, out var species))
        {
            _bodyRadiusMm = client.BodyRadii.Of(species);
        }

        return _bodyRadiusMm == 0 ? 400 : _bodyRadiusMm;
    }

    /// <summary>What the cursor may be on, for the melee choice. Null when there's no body to hit.</summary>
    public CursorAim.Body? AimBody()
    {
        // Bounds are kept once measured. Outside the tree this stays null, so the next call tries
        // again.
        _bounds ??= Root.IsInsideTree() ? NodeTree.Bounds(Root) : default(Aabb?);
        if (_bounds is not { } b)
        {
            return null;
        }

        Vector3 scale = Root.Scale;
        Vector3 pos = Root.GlobalPosition;
        // The bounds are in the body's own space, so only scale is applied here; position and yaw
        // are passed on their own.
        Vector3 mn = b.Position * scale;
        Vector3 mx = b.End * scale;
        return new CursorAim.Body(
            new System.Numerics.Vector3(pos.X, pos.Y, pos.Z),
            Root.GlobalRotation.Y,
            new System.Numerics.Vector3(mn.X, mn.Y, mn.Z),
            new System.Numerics.Vector3(mx.X, mx.Y, mx.Z)
        );
    }

    Label3D NewMark()
    {
        var mark = new Label3D
        {
            Name = "AlertMark",
            Text = "!",
            FontSize = 150,
            OutlineSize = 30,
            Modulate = new Color(1f, 0.36f, 0.14f, 1f),
            OutlineModulate = new Color(0.16f, 0.05f, 0.02f, 1f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            PixelSize = 0.006f,
            Position = new Vector3(0f, 2.3f, 0f),
        };
        // Layers is a bit mask: 4 puts the mark on the third render layer only.
        mark.Layers = 4;
        Root.AddChild(mark);
        return mark;
    }

    public const MonsterState AlertState = MonsterState.Alert;
    int _bodyRadiusMm;
    Aabb? _bounds;
    Label3D? _mark;
    readonly Node3D _parent;
    LiveHitArea? _liveHit;

    // Death doesn't free us; a late sample mustn't replay the fall, and a body joining already dead stays down.
    Vector3 _lastPos;
    bool _placed;

    bool _seenAlive;

    float _speed; // the walk blend AND the run gate read this, so a gallop and a prowl agree
    float _walkClip; // the move clip's own pace — 0 when it has no root motion to read
    float _runClip;

    readonly MonsterBody _body;
    float _deadFor;
    public float TelegraphProgress { get; private set; } = -1f;
    public BodyMarks Marks { get; } = new();
    readonly MonsterActionShow? _show;
    readonly BossNameCard? _card;

    float _alertWeight;
    float _alertT = -1f;
    float _moveYaw;
    TrailBody _trail = new(0f);

    /// <summary>Wall-clock ms the preview alert is held until.</summary>
    long _previewAlertUntilMs = long.MinValue;

    /// <summary>The most bodies one drawing can hold.</summary>
    public const int MaxDrawn = 128;

    const string RuneKey = "rune";

    // What the reaction reads, pinned at the contact.
    Vector3 _contactFrom;
    BlowKind _contactBlow;
    string? _contactSound;
    string _contactKey = "light";
    bool _contactWhoosh;

    // A pending contact awaits its confirming result. The flags carry what that result said
    // across the await; confirmedMs is when it arrived, if it beat the contact.
    bool _killed;
    bool _crit;
    bool _earlyArrow;
    const long Never = long.MinValue;
    long _awaitUntilMs = Never;

    /// <summary>The body's hit flinch.</summary>
    public HitFlinch Flinch => _flinch;
    long _confirmedMs = Never;

    // Glow at rest, added at full windup, and added at full alert.
    const float BaseGlow = 2.5f;
    const float WindGlow = 3.5f;
    const float AlertGlow = 1.5f;
    readonly MonsterLife _life;

    float _rear;
    readonly List<(string, Vector3)> _withRear = new();

    RuneHoldMark? _holdMark;
    bool _holdPreview;
    long _holdUntilMs = Never;

    /// <summary>True while the windup rim is lit.</summary>
    public bool WindingUp => Root.WindRim > 0f;

    /// <summary>The strongest windup rim this body has shown.</summary>
    public float RimShown { get; private set; }

    public float CueShown { get; private set; }

    public float CueNow { get; private set; }

    public float RedShown { get; private set; }

    public float PhaseFlashShown { get; private set; }

    /// <summary>Fills <paramref name="bodies"/> with the live monsters drawn this frame; returns how many.</summary>
    public static int Drawn(
        ViewFrame f,
        DrawnBody[] bodies,
        WolfView[] views
    ) => Drawn(f, MeleeSweep.None, bodies, views);

    public static int Drawn(
        ViewFrame f,
        MeleeSweep sweep,
        DrawnBody[] bodies,
        WolfView[] views
    )
    {
        int n = 0;
        int wanted = sweep.Count;
        foreach (WolfView v in f.Wolves)
        {
            if (!v.Alive)
            {
                continue;
            }

            // One body is one slot: a sweep that won't fit the array at all loses that body whole,
            // rather than drawing part of its history.
            if ((n + 1) * wanted > bodies.Length || n == views.Length)
            {
                continue;
            }

            int rMm = v.BodyRadiusMm(f.Client);
            for (int k = 0; k < wanted; k++)
            {
                // Slots are 20 ms apart around the render time. With BeforeTicks 2, slot 0 reads
                // RenderMs-40 and slot 2 is the present. A missing history sample falls back to
                // the current one.
                long at = f.RenderMs + (k - sweep.BeforeTicks) * 20L;
                // The present slot reads the body's own confirmed position.
                bodies[n * wanted + k] =
                    k != sweep.BeforeTicks && f.Client.TrySample(v.Id, at, out var s)
                        ? new DrawnBody(v.Id, s.X, s.Y, rMm)
                        : new DrawnBody(v.Id, v.SampleX, v.SampleY, rMm);
            }
            views[n++] = v;
        }
        return n;
    }

    /// <summary>Raises and lowers the alert mark and its glow.</summary>
    void Alert(ViewFrame f, bool on)
    {
        if (on)
        {
            // A negative _alertT means the alert is down. Raising it restarts locomotion once,
            // unless the body is already in loco or dying.
            if (_alertT < 0f)
            {
                _alertT = 0f;
                if (Root.State is not "loco" and not "death")
                {
                    Root.PlayLocomotion(0.06f);
                }
            }
            _alertT += f.Dt;
            float t = _alertT;
            // The weight comes up over the first 0.18 s, then wobbles 0.05 either side of 1.
            _alertWeight =
                t < 0.18f
                    ? ViewMath.Snap(t, 1.25f)
                    : 1f + 0.05f * Mathf.Sin(t * 60f);
        }
        else
        {
            _alertT = -1f;
            // The weight falls linearly over 0.12 s: from 1 at dt 0.016 that is about 0.13 a
            // frame, or 8 frames.
            _alertWeight = Mathf.Max(_alertWeight - f.Dt / 0.12f, 0f);
        }

        if (_alertWeight > 0f)
        {
            _mark ??= NewMark();
            _mark.Visible = true;
            // The wobble takes the weight past 1, so scale may reach 1.25 while alpha stops at 1.
            float w = Mathf.Clamp(_alertWeight, 0f, 1.25f);
            _mark.Scale = Vector3.One * w;
            Color c = _mark.Modulate;
            c.A = Mathf.Clamp(_alertWeight, 0f, 1f);
            _mark.Modulate = c;
        }
        else if (_mark is not null)
        {
            _mark.Visible = false;
        }

        // While the show is busy, Update sets the windup glow, and this would overwrite it.
        if (_show is not { Busy: true })
        {
            Root.SetGlow(_life.Ember(BaseGlow) + AlertGlow * Mathf.Clamp(_alertWeight, 0f, 1f));
        }
    }

    public void Update(ViewFrame f, in RemoteSample s)
    {
        // The state sits in the low three bits of the flags, so it is always one of eight values;
        // the other bits never reach it.
        MonsterState state = (MonsterState)((byte)s.Flags & 0x07);
        Vector3 pos = WorldSpace.ToScene(s.X, s.Y);
        float yaw = ViewMath.YawOfHeading(s.Facing);
        SampleX = s.X;
        SampleY = s.Y;
        Alive = state != MonsterState.Dead && s.Hp > 0;
        State = state;

        bool hasLatest = f.Client.TryLatest(Id, out RemoteSample latest, out _);
        if (_show is not null)
        {
            _show.Update(f, hasLatest, in latest, state);
            // The show and the boss card go by the newest sample when there is one, which can be
            // ahead of s.
            Engage(f, hasLatest ? (MonsterState)((byte)latest.Flags & 0x07) : state);
        }
        if (_show is { Busy: true })
        {
            // The windup and the resting look are this class's own read of the same two numbers:
            // the act the body is in, and how long the coming strike has left to land.
            yaw = ViewMath.YawOfHeading(_show.Heading);
            TelegraphProgress = _show.Progress;
            if (_show.WindStrikeMs != Never)
            {
                // A negative progress is taken as a full windup.
                WindCue(
                    _show.Progress < 0f ? 1f : _show.Progress,
                    _show.WindStrikeMs - f.ThreatMs,
                    f.CommitMs,
                    _show.Dryrot,
                    _show.Unguardable
                );
            }
            else
            {
                Root.SetGlow(Glow(0f));
                RestCue();
            }
        }
        else
        {
            TelegraphProgress = -1f;
            Root.SetGlow(_life.Ember(BaseGlow));
            RestCue();
        }
        // Set whenever the flash is lit, not only in the frame that starts it.
        if (_show?.PhaseFlash(f.NowMs) is { } phaseColour and > 0f)
        {
            Root.SetTint(MonsterActionShow.PhaseFlashColour, phaseColour * 0.55f);
            PhaseFlashShown = Mathf.Max(PhaseFlashShown, phaseColour);
        }

        Move(f.OnGround(pos), f.Dt);
        if (!Alive)
        {
            _liveHit?.Stop(); // the body is down: nothing live to strike it with
        }
        _liveHit?.Update(f);
        Marks.Update(f, s.X, s.Y, Root, false, Alive, false);
        HoldFrame(f);
        // While the show is acting it owns the clips, so death, idle and sleep changes wait.
        if (_show is not { Busy: true })
        {
            States(f, state, ref yaw);
        }

        // The alert counts the current sample, the newest one, or a preview, and never a body that
        // is down.
        bool wantAlert = Alive && (IsAlert(state) || (hasLatest && IsAlert((MonsterState)((byte)latest.Flags & 0x07))) || f.NowMs < _previewAlertUntilMs);
        Alert(f, wantAlert);
        _body.Turn(yaw, wantAlert, f.Dt);
        Animate(f, in s);
        _flinch.Step(Root, f.Fx.Tune, f.Dt, f.AnimDtOf(HeldBody.Monster, Id));
    }

    /// <summary>True while the alert pose is up.</summary>
    public bool Alerting => _alertT >= 0f;

    /// <summary>Whether a sample shows the monster in its alert state.</summary>
    static bool IsAlert(MonsterState s) => s == AlertState;

    /// <summary>Holds the alert up for <paramref name="ms"/> from <paramref name="nowMs"/>, ahead of any sample.</summary>
    public void PreviewAlert(long nowMs, int ms) => _previewAlertUntilMs = nowMs + ms;
    public CharacterActor Root { get; }

    public MonsterViews.Entry Entry { get; }

    public void Free()
    {
        ViewMath.Retire(Root);
        _liveHit?.Free();
        _show?.Free();
    }

    void States(ViewFrame f, MonsterState state, ref float targetYaw)
    {
        if (state == MonsterState.Dead)
        {
            // Start the fall once.
            if (Root.State != Clip("death"))
            {
                Root.Play(Clip("death"), 0.06f);
                // _deadFor starts at CorpseSeconds for a body never seen alive, so the check below
                // hides it in the same frame.
                _deadFor = _seenAlive ? 0f : CorpseSeconds; // a body first seen dead is hidden at once
            }
            _deadFor += f.Dt;
            Root.Visible = _deadFor < CorpseSeconds;
            return;
        }

        Root.Visible = _seenAlive = true;
        // A body seen alive again leaves any death clip, including the phase-three one.
        if (Root.State is "death" or "death_p3")
        {
            Root.PlayLocomotion(0.2f);
        }
        if (Root.ActionFinished)
        {
            Root.PlayLocomotion(0.15f);
        }

        PhaseIdle();
        Dormancy(f, state);

        // Look along the body's travel while it walks under its own power.
        if (Walking(state))
        {
            targetYaw = TrailBody.Toward(targetYaw, _moveYaw);
        }
    }

    /// <summary>The phase's own variant of a clip, when the show has one.</summary>
    string Clip(string clip) => _show?.PhaseClip(clip) ?? clip;

    void PhaseIdle()
    {
        string[]? cycles = Entry.Rig?.PhaseIdles;
        if (cycles is null || _show is null)
        {
            return;
        }
        // Phase counts from 1. It is clamped into the list, so with three idles phase 5 uses the
        // last and phase 0 the first.
        string cycle = cycles[Math.Clamp(_show.Phase - 1, 0, cycles.Length - 1)];
        if (_show.Phase > 1 && Root.HasClip(cycle) && Root.State != cycle)
        {
            // Only a resting body takes on the phase's idle.
            if (Root.State == "loco" || Root.State.StartsWith("idle", StringComparison.Ordinal))
            {
                Root.Play(cycle, 0.3f);
            }
        }
        // Back in the first phase, a later phase's idle gives way to locomotion.
        if (_show.Phase == 1 && Root.State is "idle2" or "idle3")
        {
            Root.PlayLocomotion(0.3f);
        }
    }

    void Dormancy(ViewFrame f, MonsterState state)
    {
        string? dormant = Entry.Rig?.Dormant;
        if (dormant is null || !Root.HasClip(dormant))
        {
            return;
        }
        if (state == MonsterState.Idle)
        {
            // Asleep while nothing comes: the nap only takes over from plain locomotion.
            if (Root.State == "loco")
            {
                Root.Play(dormant, 0.3f);
            }
            return;
        }
        if (Root.State != dormant)
        {
            return;
        }
        // Only Alert wakes the body with a clip and sound. Any other waking state, or a rig
        // without a wake clip, goes straight to locomotion.
        if (state == MonsterState.Alert)
        {
            string? wake = Entry.Rig?.Wake;
            if (wake is not null && Root.HasClip(wake))
            {
                Root.Play(wake, 0.1f);
                if (Entry.Rig?.WakeSound is { } sound)
                {
                    f.Fx.Sound.Play(sound, Root.GlobalPosition);
                }
                return;
            }
        }
        Root.PlayLocomotion(0.3f);
    }

    /// <summary>A boss waking from rest: the card shows its name.</summary>
    void Engage(ViewFrame f, MonsterState state)
    {
        if (_card is null || Entry.Rig?.Boss is not { } id)
        {
            return;
        }
        // The card shows only on going from Idle or Returning to awake.
        if (IsAwake(state) && _engagedFrom is MonsterState.Idle or MonsterState.Return)
        {
            _card.Show(f.Text(id));
        }
        if (state != MonsterState.Dead)
        {
            // Every awake state is stored as Chase, so the card won't show again until the body
            // has rested. Death leaves the stored state as it was.
            _engagedFrom = IsAwake(state) ? MonsterState.Chase : state;
        }
    }

    /// <summary>
    /// Chasing, winding up, recovering and alert count; idle, returning and dead do not.
    /// </summary>
    static bool IsAwake(MonsterState s) =>
        s is MonsterState.Chase or MonsterState.WindUp or MonsterState.Recover or MonsterState.Alert;

    MonsterState _engagedFrom = MonsterState.Idle;

    void Move(Vector3 pos, float dt)
    {
        // The first sample sets the last position too, so the first step is zero and there is no
        // speed spike.
        if (!_placed)
        {
            _lastPos = pos;
            _placed = true;
        }
        Vector2 step = new(pos.X - _lastPos.X, pos.Z - _lastPos.Z);
        // Measured, not directed: knockback slides it too.
        float observed = dt > 0f ? step.Length() / dt : 0f;
        // Facing follows the trail only after a step longer than 0.001.
        if (step.LengthSquared() > 1e-6f)
        {
            _moveYaw = _trail.Follow(pos.X, pos.Z, _body.Yaw);
        }
        // The speed is capped at 12 before it is eased in, with a 0.1 s damping.
        _speed = Mathf.Lerp(
            _speed,
            Mathf.Min(observed, 12f),
            ViewMath.DampSeconds(0.1f, dt)
        );
        _lastPos = pos;
        Root.Position = pos;
        if (_walkClip <= 0f)
        {
            // No root motion to pace the gait by.
            Root.SetLocomotion(Entry.Rig?.Move == "turn" ? _body.RootedTurnBlend : 0f, 1f);
            return;
        }
        MonsterGait.Apply(Root, _speed, _walkClip, _runClip);
    }

    /// <summary>
    /// The contact is pinned before any cue, because the cue reads it. With called contacts the hit
    /// cues at once. Otherwise a result that arrived at or after this swing's start is cued now,
    /// and if none has, the result gets ConfirmWaitMs to arrive.
    /// </summary>
    public void Contact(ViewFrame f, Vector3 from, long swingStartMs, BlowKind blow, string weaponSound)
    {
        SetContact(from, blow, weaponSound, HitFeel.Key(blow), whoosh: true);
        if (f.CallsContact)
        {
            f.Calls.Called(Id, f.NowMs, f.ConfirmWaitMs);
            OwnCue(f);
            return;
        }
        // The result already came for this swing: cue it now.
        if (_confirmedMs >= swingStartMs)
        {
            OwnCue(f);
            _confirmedMs = Never;
            return;
        }
        _awaitUntilMs = f.NowMs + f.ConfirmWaitMs;
    }

    /// <summary>
    /// Kill and crit are ORed in, so several results before one cue merge into it; OwnCue and
    /// ArrowCue clear them. A burn never matches a call.
    /// </summary>
    public void ConfirmOwnHit(
        ViewFrame f,
        in CombatEvent e,
        bool swingPending,
        bool contactPending,
        Vector3 from,
        string weaponSound
    )
    {
        bool kill = e.Outcome == CombatOutcome.Kill;
        if (f.CallsContact)
        {
            ConfirmMatch match = e.Burn
                ? ConfirmMatch.Unmatched
                : f.Calls.Confirmed(Id, f.NowMs, contactPending, f.ConfirmWaitMs, e.AtMs);
            switch (match)
            {
                case ConfirmMatch.Called:
                    OutcomeCue(f, kill, e.Crit, "kill");
                    return;
                case ConfirmMatch.Pending:
                    _killed |= kill;
                    _crit |= e.Crit;
                    return;
                default:
                    _killed |= kill;
                    _crit |= e.Crit;
                    SetContact(from, BlowKind.Light, weaponSound, RuneKey, whoosh: false);
                    OwnCue(f, e.Burn);
                    return;
            }
        }
        _killed |= kill;
        _crit |= e.Crit;
        // No swing of ours is coming to carry it: cue the hit on its own.
        if (!swingPending && f.NowMs > _awaitUntilMs)
        {
            SetContact(from, BlowKind.Light, weaponSound, RuneKey, whoosh: false);
            OwnCue(f, e.Burn);
            return;
        }
        // The contact is already waiting for this result.
        if (f.NowMs <= _awaitUntilMs)
        {
            _awaitUntilMs = Never;
            OwnCue(f);
            return;
        }
        // A swing is still coming: its Contact compares this time with its start and cues then.
        _confirmedMs = f.NowMs;
    }

    /// <summary>
    /// A pending early arrow result flushes as an arrow cue. Otherwise this is a light melee cue
    /// from the body itself, so it has no push direction.
    /// </summary>
    public void LateCue(ViewFrame f)
    {
        if (_earlyArrow)
        {
            _earlyArrow = false;
            ArrowCue(f, false, _killed, _crit);
            return;
        }
        SetContact(Root.GlobalPosition, BlowKind.Light, null, HitFeel.Key(BlowKind.Light), whoosh: false);
        OwnCue(f);
    }

    /// <summary>
    /// Calling the contact first lets a result arriving later match this call.
    /// </summary>
    public void ArrowContact(ViewFrame f, bool trueShot)
    {
        f.Calls.Called(Id, f.NowMs, f.ConfirmWaitMs);
        _earlyArrow = false;
        ArrowCue(f, trueShot, _killed, _crit);
    }

    public void ConfirmOwnArrow(ViewFrame f, in CombatEvent e, bool trueShot, bool arrowFlying)
    {
        bool kill = e.Outcome == CombatOutcome.ArrowKill;
        // A burn, or a client that doesn't call contacts, never matches and cues at once.
        ConfirmMatch match = f.CallsContact && !e.Burn
            ? f.Calls.Confirmed(Id, f.NowMs, arrowFlying, f.ConfirmWaitMs, e.AtMs)
            : ConfirmMatch.Unmatched;
        switch (match)
        {
            case ConfirmMatch.Called:
                OutcomeCue(f, kill, e.Crit, "arrow_kill");
                return;
            case ConfirmMatch.Pending:
                _killed |= kill;
                _crit |= e.Crit;
                _earlyArrow = true;
                return;
            default:
                ArrowCue(f, trueShot, kill, e.Crit);
                return;
        }
    }

    public void OtherHit(ViewFrame f) => HitCue(f, HitBy.Others, false, false);

    void SetContact(Vector3 from, BlowKind blow, string? weaponSound, string layerKey, bool whoosh)
    {
        _contactFrom = from;
        _contactBlow = blow;
        _contactSound = weaponSound;
        _contactKey = layerKey;
        _contactWhoosh = whoosh;
    }

    void OwnCue(ViewFrame f, bool burn = false)
    {
        HitCue(f, HitBy.Own, _killed, _crit, burn);
        _killed = _crit = false;
    }

    void ArrowCue(ViewFrame f, bool trueShot, bool kill, bool crit)
    {
        string key = trueShot ? "true_shot" : "arrow";
        f.Fx.Shake(f.Fx.Tune.Shake(kill ? "arrow_kill" : "arrow"));
        f.Fx.Hitstop(key, Id, crit);
        f.Fx.Rumble(kill ? "kill" : key);
        SetContact(Root.GlobalPosition, BlowKind.Other, "hit_arrow", key, whoosh: false);
        HitCue(f, HitBy.OwnArrow, kill, crit);
        _killed = _crit = false;
    }

    /// <summary>
    /// Half a metre above the feet, and 0.3 back toward whoever struck.
    /// </summary>
    Vector3 ContactPoint(Vector3 away) =>
        Root.GlobalPosition + new Vector3(0f, 0.6f, 0f) - away * 0.3f;

    void HitCue(ViewFrame f, HitBy by, bool kill, bool crit, bool burn = false)
    {
        HitFeel tune = f.Fx.Tune;
        (ImpactMaterial material, float weight) = tune.ForSpecies(Entry.Species);
        bool own = by == HitBy.Own;
        bool others = by == HitBy.Others;
        BlowKind blow = own ? _contactBlow : BlowKind.Other;
        // A body already down counts as dying even without a kill on this hit.
        bool dying = kill || !Alive;
        // A body mid-windup shrugs the hit off.
        if (WindingUp && !dying)
        {
            QuietCue(f, others, crit);
            return;
        }
        if (crit)
        {
            Root.CritFlash(tune.Outcomes.CritFlashMix, tune.Outcomes.CritFlashS);
        }
        else
        {
            Root.Flash();
        }
        CombatTrace.HitCue(!others, burn);

        Vector3 away = Root.GlobalPosition - _contactFrom;
        away.Y = 0f;
        // Only our own melee has a direction, and only when the striker isn't straight above or
        // below.
        Vector3 dir = own && away.LengthSquared() > 1e-6f ? away.Normalized() : Vector3.Zero;
        Vector3 at = ContactPoint(dir);
        float scale = tune.BurstScale(others ? "others" : HitFeel.Key(blow));
        if (crit)
        {
            f.Fx.CritBurst(at, dir, material, scale);
        }
        else
        {
            f.Fx.Impact(at, dir, material, scale, others && !dying, others);
        }
        if (others && dying)
        {
            f.Fx.Sound.Play("monster_death", at, Entry.Species, true);
        }
        if (!others)
        {
            var hit = new OwnHit(
                _contactSound,
                dying ? "monster_death" : material.Sound,
                _contactKey,
                kill,
                crit,
                own && _contactWhoosh
            );
            f.Fx.OwnHitSounds(in hit, at, Entry.Species);
        }
        _flinch.Start(Root, dir, tune.Flinch(blow), weight);
        // Hits by others stop at the flinch: no kill look and no own-blow feel.
        if (others)
        {
            return;
        }
        if (kill)
        {
            KillLook(f, at, material.Colour);
        }
        if (own)
        {
            f.Fx.OwnBlow(kill ? "kill" : HitFeel.Key(blow), Id, crit);
        }
    }

    void QuietCue(ViewFrame f, bool others, bool crit)
    {
        f.Fx.HitsQuiet++;
        ImpactMaterial material = f.Fx.Tune.ForSpecies(Entry.Species).Item1;
        Vector3 at = SideOf(f);
        if (others)
        {
            f.Fx.Sound.Play(material.Sound, at, null, true);
            return;
        }
        f.Fx.Spark(at, crit ? CritSparkColour : SparkColour, 3, true);
        var hit = new OwnHit(_contactSound, material.Sound, _contactKey, false, crit, _contactWhoosh);
        f.Fx.OwnHitSounds(in hit, at, Entry.Species);
        f.Fx.OwnBlow(HitFeel.Key(_contactBlow), Id, crit);
    }

    /// <summary>A point beside the body, toward the camera's right.</summary>
    Vector3 SideOf(ViewFrame f)
    {
        // For height 1.4 at scale 1, the point is 0.7 up and max(0.5, 0.63)+0.6 = 1.23 to the
        // right.
        float height = (Entry.Rig?.Height ?? 1.4f) * Root.Scale.Y;
        Camera3D? camera = f.Fx.GetViewport()?.GetCamera3D();
        Vector3 right = camera is not null ? camera.GlobalBasis.X : Vector3.Right;
        return Root.GlobalPosition
            + new Vector3(0f, 0.5f * height, 0f)
            + right * (Mathf.Max(0.5f, 0.45f * height) + 0.6f);
    }

    void OutcomeCue(ViewFrame f, bool kill, bool crit, string shake)
    {
        // A plain hit has no outcome to show. A bare crit on a body mid-windup is dropped,
        // matching its shrugged hit.
        if (!kill && !crit)
        {
            return;
        }
        if (!kill && WindingUp && Alive)
        {
            return;
        }
        HitFeel tune = f.Fx.Tune;
        ImpactMaterial material = tune.ForSpecies(Entry.Species).Item1;
        Vector3 at = ContactPoint(Vector3.Zero);
        // Crit adds 1 and kill 2, so a critical kill weighs 3.
        int weight = 0;
        if (crit)
        {
            Root.CritFlash(tune.Outcomes.CritFlashMix, tune.Outcomes.CritFlashS);
            f.Fx.CritBurst(at, Vector3.Zero, material, tune.BurstScale(HitFeel.Key(_contactBlow)));
            f.Fx.Sound.Play(tune.Outcomes.CritSound, at, null, false);
            weight++;
        }
        if (kill)
        {
            f.Fx.Sound.Play("monster_death", at, Entry.Species, false);
            f.Fx.Sound.Play(tune.Outcomes.KillSound, at, null, false);
            weight += 2;
            KillLook(f, at, material.Colour);
            f.Fx.Rumble("kill");
            f.Fx.Shake(tune.Shake(shake));
        }
        f.Fx.Outcome(kill && crit ? "crit_kill" : kill ? "kill" : "crit", weight);
    }

    static void KillLook(ViewFrame f, Vector3 at, Color colour)
    {
        f.Fx.Ring(at, colour);
        f.Fx.KillPop(at);
    }

    /// <summary>
    /// The windup glow grows with the square of progress: k 0.5 adds 0.875, and k 1 adds the full
    /// 3.5.
    /// </summary>
    float Glow(float k) => _life.Ember(BaseGlow) + WindGlow * k * k;

    void WindCue(float k, long msLeft, long commitMs, bool dryrot, bool unguardable = false)
    {
        float tint = TelegraphCue.Tint(k, msLeft, commitMs);
        Root.SetGlow(Glow(k));
        // Red only in the last commit window of a strike that can't be guarded.
        bool red = unguardable && msLeft <= commitMs;
        Color colour = red ? UnguardableFlashColour : dryrot ? DryrotCueColour : CueColour;
        Root.SetCue(colour, tint);
        // This clears any tint each windup frame; a lit phase flash re-tints after this in Update.
        Root.SetTint(colour, 0f);
        float rim = WindRead.RimStrength(k);
        Root.SetWindRim(colour, rim);
        // Only heavy bodies rear back.
        _rear = Entry.Motion == MonsterMotion.Heavy ? WindRead.RearWeight(k) : 0f;
        if (red)
        {
            RedShown = Math.Max(RedShown, tint);
        }
        CueShown = Math.Max(CueShown, tint);
        CueNow = tint;
        RimShown = Math.Max(RimShown, rim);
    }

    void RestCue()
    {
        Root.SetCue(CueColour, 0f);
        Root.SetTint(CueColour, 0f);
        CueNow = 0f;
        Root.SetWindRim(CueColour, 0f);
        _rear = 0f;
    }

    /// <summary>The pose with a heavy body's rear-back laid on top, while it winds up.</summary>
    IReadOnlyList<(string, Vector3)> WithRear(IReadOnlyList<(string, Vector3)> pose)
    {
        if (_rear <= 0f)
        {
            return pose;
        }
        // One list is reused every frame, so the returned pose is only good until the next call.
        _withRear.Clear();
        foreach (var bone in pose)
        {
            _withRear.Add(bone);
        }
        _withRear.Add(("spine", new Vector3(-10f * _rear, 0f, 0f)));
        _withRear.Add(("chest", new Vector3(-12f * _rear, 0f, 0f)));
        _withRear.Add(("head", new Vector3(-8f * _rear, 0f, 0f)));
        return _withRear;
    }

    void OnStance()
    {
        Root.PivotOnStance();
        // The trail length is half the stance, in world units at this scale.
        _trail = new TrailBody(Root.StanceHalfLengthM * Root.Scale.X);
    }

    /// <summary>
    /// Only slow-state travel above 0.3 counts as walking; chasing and acting states are left out.
    /// </summary>
    bool Walking(MonsterState state) =>
        _speed > 0.3f && state is MonsterState.Idle or MonsterState.Alert or MonsterState.Return;

    void Animate(ViewFrame f, in RemoteSample s)
    {
        bool free = _show is not { Busy: true } && Alive;
        float? look = MonsterBody.LookYaw(f, in s);
        _life.Step(
            f.RenderMs,
            f.AnimDtOf(HeldBody.Monster, Id),
            _speed,
            _body.YawRate,
            free,
            !free && Alive,
            look.HasValue,
            Alive
        );
        float bend = free && Walking(State) ? _trail.Bend(_body.Yaw) : 0f;
        // The built-in alert pose is laid on only for monsters without a rig.
        var pose = _body.Pose(_show is null ? AlertPose : null, _alertWeight, _speed, look, free, f.Dt, bend);
        Root.SetOverlay(WithRear(_life.With(pose, Alive)), 1f);
        _body.TurnClip(Root, _speed, free);
        _card?.Step(f.Dt);
        Root.Rotation = new Vector3(0f, _body.Yaw, 0f);
        Root.ClockLoops(_life.LoopClock(f.RenderMs), _life.StandStride);
        Root.SetTailSpring(CreatureExtras.On && Alive);
        Root.Step(f.AnimDtOf(HeldBody.Monster, Id), f.Dt, false);
    }

    public bool RuneMarked => _holdMark is { Visible: true };

    public DamageType RuneMarkKind => _holdMark?.Kind ?? default;

    /// <summary>
    /// Each hold tick is 20 ms.
    /// </summary>
    public void RuneHeld(ViewFrame f, RuneDef def) =>
        StartHold(f.NowMs, def.DamageType, def.HoldTicks * 20L);

    void StartHold(long nowMs, DamageType kind, long ms)
    {
        _holdUntilMs = nowMs + ms;
        // A real hold replaces a preview, so from here the mark also needs the Recover state.
        _holdPreview = false;
        if (_holdMark is null)
        {
            _holdMark = new RuneHoldMark();
            Root.AddChild(_holdMark);
        }
        _holdMark.Style(kind);
    }

    public void PreviewHold(long nowMs, DamageType kind, int ms)
    {
        StartHold(nowMs, kind, ms);
        _holdPreview = true;
    }

    void HoldFrame(ViewFrame f)
    {
        if (_holdMark is null)
        {
            return;
        }
        // A preview shows for its time alone; a real hold also needs the Recover state the hold
        // puts the monster in. Neither shows
        // on a body that is down.
        bool shown = Alive && f.NowMs < _holdUntilMs && (_holdPreview || State == MonsterState.Recover);
        _holdMark.SetShown(shown);
        if (shown)
        {
            _holdMark.Step(f.Dt);
        }
    }

    readonly HitFlinch _flinch = new();

    static readonly (string, Vector3)[] AlertPose =
    {
        ("hips", new Vector3(-8f, 0f, 0f)),
        ("spine", new Vector3(-6f, 0f, 0f)),
        ("chest", new Vector3(-6f, 0f, 0f)),
        ("neck", new Vector3(-26f, 0f, 0f)),
        ("head", new Vector3(10f, 0f, 0f)),
        ("jaw", new Vector3(24f, 0f, 0f)),
        ("tail1", new Vector3(30f, 0f, 0f)),
        ("tail2", new Vector3(12f, 0f, 0f)),
    };

    static readonly Color SparkColour = new(1f, 0.95f, 0.85f, 1f);
    static readonly Color CritSparkColour = new(1f, 0.75f, 0.25f, 1f);
    static readonly Color CueColour = new(1f, 0.42f, 0.18f, 1f);
    static readonly Color DryrotCueColour = new(0.75f, 0.42f, 1f, 1f);
    static readonly Color UnguardableFlashColour = new(1f, 0.06f, 0.04f, 1f);

    enum HitBy
    {
        Own = 0,
        OwnArrow = 1,
        Others = 2,
    }
}
