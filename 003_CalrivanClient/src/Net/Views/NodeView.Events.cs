/*
 * Draws the fishing cast for a spot: a thin ribbon from the rod tip to the bobber, a one-shot
 * splash ring where the bobber lands, and a pulsing alpha on the shared ore overlay. CastStart
 * creates the line and the ring as hidden children of the prop. LineStep and PlopStep redraw them
 * on each step, and CastClear hides both and rearms the splash.
 */
using Godot;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

public sealed partial class NodeView
{
    // ------------------------------------------------------------------ CAST

    /// <summary>
    /// Build the line and the ring under the prop, both hidden until used.
    /// </summary>
    private void CastStart()
    {
        // The ribbon material is static, so every node's line shares one instance.
        s_line ??= Mats.Ribbon();

        _line = new ImmediateMesh();
        _lineMesh = new MeshInstance3D
        {
            Name = "Line",
            Mesh = _line,
            MaterialOverride = s_line,
            Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _prop.AddChild(_lineMesh);

        _plop = new MeshInstance3D
        {
            Name = "Plop",
            Mesh = new TorusMesh { InnerRadius = 0.9f, OuterRadius = 1f, Rings = 24, RingSegments = 3 },
            MaterialOverride = Mats.Unshaded(Ripple),
            Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _prop.AddChild(_plop);
    }

    private void CastClear()
    {
        _land = null;
        // -1 marks the splash as idle, and PlopStep starts a new ring only from that value.
        _plopT = -1f;

        if (_lineMesh is not null)
        {
            _lineMesh.Visible = false;
        }

        if (_plop is not null)
        {
            _plop.Visible = false;
        }
    }

    // The plop: one flat ring laid down on the water that spreads and fades.
    private void PlopStep(float dt, bool landed, Vector3 land)
    {
        MeshInstance3D plop = _plop!;

        // A finished ring leaves the timer past PlopSeconds rather than at -1, so another landing
        // replays it only after CastClear resets it.
        if (landed && _plopT < 0f && !plop.Visible)
        {
            _plopT = 0f;
        }

        if (_plopT < 0f)
        {
            return;
        }

        _plopT += dt;
        if (_plopT >= PlopSeconds)
        {
            plop.Visible = false;
            return;
        }

        float t = _plopT / PlopSeconds;

        // Example: halfway through (t = 0.5) the unit torus is scaled to 0.08 + 0.5 * 0.55 = 0.355
        // m, and its alpha is 0.55 * 0.5 = 0.275.
        float radius = 0.08f + t * PlopRadiusM;

        plop.Visible = true;
        // The ring is pinned 1 cm above the water plane, whatever height the landing point has.
        plop.Position = land with { Y = WaterLevel.Y + 0.01f };
        plop.Scale = new Vector3(radius, 1f, radius);
        ((StandardMaterial3D)plop.MaterialOverride!).AlbedoColor = new Color(Ripple, Ripple.A * (1f - t));
    }

    // The line: one ribbon, bent into LineSegments pieces; the sag grows with the run.
    private void LineStep(Vector3 bobber, bool taut)
    {
        MeshInstance3D tube = _lineMesh!;
        ImmediateMesh mesh = _line!;

        // The strip is rebuilt from scratch on every call.
        mesh.ClearSurfaces();

        Vector3 near = _lastTip;
        Vector3 far = bobber - near;
        float run = new Vector2(far.X, far.Z).Length();
        // Below this length there is no usable sideways direction, and run is the divisor for side
        // below.
        if (run < LineWidthM)
        {
            tube.Visible = false;
            return;
        }

        tube.Visible = true;

        // Example: a slack run of 1.5 m sags 0.22 * 0.5 = 0.11 m at its middle, and from 3 m on
        // the sag stays at 0.22 m.
        float sag = taut ? 0.033f : LineSagM * Mathf.Min(1f, run / LineSagSpanM);

        // This is the horizontal perpendicular to the run, scaled to the half-width, so the ribbon
        // lies flat and is 4 cm wide.
        Vector3 side = new Vector3(-far.Z, 0f, far.X) / run * LineWidthM;

        Color line = new Color(0.95f, 0.93f, 0.88f, 0.9f);

        mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
        for (int i = 0; i <= LineSegments; i++)
        {
            float t = (float)i / LineSegments;
            // 4t(1-t) is 0 at both ends and 1 at t = 0.5, so the full sag falls mid-line, and 11
            // points give 22 strip vertices.
            Vector3 at = near.Lerp(bobber, t) - Vector3.Up * (sag * 4f * t * (1f - t));
            mesh.SurfaceSetColor(line);
            mesh.SurfaceAddVertex(at - side);
            mesh.SurfaceSetColor(line);
            mesh.SurfaceAddVertex(at + side);
        }
        mesh.SurfaceEnd();
    }

    // ------------------------------------------------------------------ THE ORE GLOW

    /// <summary>
    /// Drive the shared glow overlay with a slow pulse.
    /// </summary>
    public static void Pulse(float dt)
    {
        // The timer is static, so it advances on every call, whichever view makes it.
        _pulseT = (_pulseT + dt) % 2.6f;

        // A cosine eases t from 0 to 1 and back over the 2.6 s period, and alpha swings between
        // 0.08 and 0.22 on the single Ready material that every lit node shares.
        float t = 0.5f - 0.5f * Mathf.Cos(_pulseT / 2.6f * Mathf.Tau);
        Color c = Ready.AlbedoColor;
        c.A = 0.08f + 0.14f * t;
        Ready.AlbedoColor = c;
    }

}
