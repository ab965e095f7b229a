using System;
using Godot;
using Calrivan.Client.World;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>The four weapon holds for the imbue shader ladder: a sword raise-charge, a greataxe
/// block, a staff gather and a bow nock — each carrying the element passed to <see cref="Build"/>.
/// Freezes on the hold so glints, rim and motes can be screenshotted.</summary>
public partial class ImbuePreview : Node3D
{
    readonly CharacterActor?[] _actors = new CharacterActor?[4];
    readonly Node3D?[] _weapons = new Node3D?[4];
    /// <summary>
    /// Index-aligned with _actors and _weapons; index 3 is the bow.
    /// </summary>
    readonly WeaponImbue[] _charges =
    {
        new WeaponImbue(), new WeaponImbue(), new WeaponImbue(), new WeaponImbue()
    };
    BowRig? _bow;
    float _t;
    DamageType? _pendingKind;

    /// <summary>The pose, per actor, in spacing order.</summary>
    static readonly (string Clip, float At)[] Poses =
    {
        ("sword_heavy_gather", 0.5f), ("block_greataxe", 0.3f), ("staff_gather", 0.5f),
        ("bow_shoot", 0.35f)
    };

    /// <summary>Metres between the four figures, on the line.</summary>
    public const float SpacingM = 1.3f;

    /// <summary>How long the preview is shown, seconds.</summary>
    public const float ShowSeconds = 2.0f;

    /// <summary>The show time, read off the node.</summary>
    public float Seconds => ShowSeconds;

    /// <summary>How many of the four charges have their motes on.</summary>
    public int Motes { get; private set; }

    /// <summary>Build a human at each hold and let it play. Returns false for an unknown or
    /// non-imbuing <paramref name="element"/> or a missing asset.</summary>
    public bool Build(string element)
    {
        // Only these three elements are accepted; nothing is built for the others.
        if(!Enum.TryParse<DamageType>(element, true, out var kind)
           || kind is not (DamageType.Fire or DamageType.Frost or DamageType.Lightning))
            return false;
        var kit = ActorKit.Load();
        var look = CharacterLook.Of(Appearance.Default(1));
        for(int i = 0; i < 4; i++)
        {
            var actor = new CharacterActor { Name = "Body" + i };
            AddChild(actor);
            if(!actor.Setup(kit, "human_" + look.Build, look.Slots, Colors.White, 0.0f))
                return false;
            actor.BuildTree(kit.HumanClips, "idle", "run", new[] { Poses[i].Clip });
            // The figures are centred on the origin: at 1.3 m spacing, x runs from −1.95 to 1.95.
            actor.Position = new(((float)i - 1.5f) * SpacingM, 0, 0);
            actor.Rotation = new(0, -0.35f, 0);  // Three-quarter to the camera, all four weapons legible.
            _actors[i] = actor;
        }

        _weapons[0] = Hold(_actors[0]!, kit, "sword");
        _weapons[1] = Hold(_actors[1]!, kit, "greataxe");
        _actors[1]!.TwoHanded = true;
        _weapons[2] = Hold(_actors[2]!, kit, "staff");
        _actors[2]!.Staff = true;
        // The bow comes from its rig, not from a grip attach, so it fills slot 3 separately.
        _bow = new BowRig(_actors[3]!, kit, false);
        _bow.Update(true, true, 1.0f);
        _weapons[3] = _bow.Bow;
        for(int i = 0; i < 4; i++)
        {
            if(_weapons[i] == null) return false;
            _actors[i]!.Play(Poses[i].Clip, 0.0f);
        }
        // The imbue is applied on the next frame, once the actors are live.
        _pendingKind = kind;
        return true;
    }

    static Node3D? Hold(CharacterActor actor, ActorKit kit, string item)
    {
        if(actor.LoadItem(kit, item) is not { } weapon) return null;
        actor.Attach(weapon, "grip.R", Transform3D.Identity);
        return weapon;
    }

    /// <summary>Holds each pose, puts the imbue on the weapons once the actors are live (the bow
    /// glows its whole rig), then every frame glows the charges and counts those with motes on.</summary>
    public override void _Process(double delta)
    {
        var dt = (float)delta;
        _t += dt;
        // Milliseconds since the node started processing drive the glow.
        var ms = (long)(_t * 1000.0f);
        for(int i = 0; i < 4; i++)
        {
            // Nothing animates or glows until Build has filled every actor.
            if(_actors[i] is not { } actor) return;
            // Seeking to the same time each frame keeps the pose frozen.
            actor.Seek(Poses[i].Clip, Poses[i].At);
            actor.Step(dt, dt, false);
        }

        _bow?.Update(true, true, 1.0f);
        if(_pendingKind is { } kind)
        {
            for(int i = 0; i < 4; i++)
                _charges[i].Put(_weapons[i]!, kind, i == 3 ? _bow : null);
            _pendingKind = null;
        }

        var motes = 0;
        for(int i = 0; i < 4; i++)
        {
            // Each weapon gets its own seed (40503, 81006, 121509, 162012), so the four do not
            // glint in step.
            _charges[i].Glow(ms, (uint)((i + 1) * 40503));
            if(_charges[i].MotesOn) motes++;
        }

        Motes = motes;
    }

    public override void _ExitTree() => CozyKit.Shutdown();
}
