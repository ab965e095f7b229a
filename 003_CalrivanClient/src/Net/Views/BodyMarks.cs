using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>The client's body-and-ground join — one copy behind every
/// renderer that shows a figure standing on a surface. It reads the
/// underfoot tile from the local simulation, holds the wet and weakened
/// marks for a while past their last sighting, and drives the shared
/// 200 ms burn pulse. Rendering only: the server's damage and terrain
/// answers are the authority.</summary>
public sealed class BodyMarks
{
    /// <summary>
    /// MinValue means nothing is held before the first sighting. It also makes the first frame on
    /// fire pulse at once.
    /// </summary>
    private long _wetUntil = long.MinValue, _rotUntil = long.MinValue, _nextBurn = long.MinValue;

    /// <summary>Water holds the bearer wet for five seconds past its last
    /// sighting.</summary>
    public const long WetMs = 5000;
    /// <summary>Rot holds the bearer weakened for two seconds past its last
    /// sighting.</summary>
    public const long RotMs = 2000;
    public const long BurnEveryMs = 200;

    public SurfaceType Under { get; private set; }
    public bool OnTar => Under == SurfaceType.Tar;
    public bool Burning => Under == SurfaceType.Fire;
    public bool Wet { get; private set; }
    public bool Weakened { get; private set; }
    public int Burns { get; private set; }

    /// <summary>Read the ground under (<paramref name="x"/>,
    /// <paramref name="y"/>), hold the marks across clear ground, and drive
    /// the actor's three markers. <paramref name="rotWeakens"/> says whether
    /// rot weakens the bearer's figure at all. An actor not
    /// <paramref name="alive"/> takes no burn and shows no water or rot mark.
    /// A living bearer that is <paramref name="wading"/> keeps the water hold
    /// fresh even where the tile reads otherwise.</summary>
    public void Update(ViewFrame f, int x, int y, CharacterActor actor, bool rotWeakens,
        bool alive = true, bool wading = false)
    {
        // A dead actor reads as Plain, so it refreshes no hold and takes no burn.
        Under = alive ? f.Client.SurfaceAt(x, y) : SurfaceType.None;
        long now = f.NowMs;
        if (Under == SurfaceType.Water || (alive && wading)) _wetUntil = now + WetMs;
        if (Under == SurfaceType.Rot && rotWeakens) _rotUntil = now + RotMs;
        // For example, water last seen at 10,000 ms keeps Wet until 15,000 ms.
        Wet = alive && now < _wetUntil;
        Weakened = alive && now < _rotUntil;
        if (Burning)
        {
            if (now >= _nextBurn)
            {
                _nextBurn = now + BurnEveryMs;
                // Burns counts pulses for the life of this object and is never reset.
                Burns++;
                actor.BurnFlash();
                f.Fx.Spark(actor.GlobalPosition + new Godot.Vector3(0f, 0.9f, 0f),
                    new Godot.Color(1f, 0.81f, 0.47f), 5, false);
            }
        }
        else _nextBurn = long.MinValue;
        actor.SetSurfaceLook(OnTar, Wet, Weakened);
    }
}
