/*
 * Builds a Godot node tree of untextured placeholder geometry for an instance zone. It creates one
 * flat floor box per dungeon room under "Floors" and one shape per zone collider under
 * "Colliders". World coordinates and sizes are divided by 1000 to get scene units, with
 * WorldSpace.ToScene placing centres. HideBlocks later makes both groups invisible while leaving
 * them in the tree, and ColliderCount reads the number of children under "Colliders".
 */
using Godot;
using Calrivan.Client.Net;
using Calrivan.World.Ports;
namespace Calrivan.Client.Instance;

/// <summary>The graybox (ADR-034, §263.110): the zone's floor rooms and colliders built from the zone's file.</summary>
public static class DungeonGraybox
{
    /// <summary>
    /// Height of a normal collider block in scene units. Colliders flagged Low use LowM instead.
    /// </summary>
    public const float WallM = 1.2f;

    private const float LowM = 0.45f;

    /// <summary>
    /// Floor slab thickness. Centring it 0.05 below y=0 puts its top surface exactly at y=0.
    /// </summary>
    private const float FloorM = 0.1f;

    public static Node3D Build(InstanceZone zone)
    {
        Node3D root = new() { Name = "InstanceZone_" + zone.Key };
        StandardMaterial3D floor = Material(new Color(0.36f, 0.27f, 0.19f));
        StandardMaterial3D mat = Material(new Color(0.55f, 0.45f, 0.33f));
        DungeonData dungeon = zone.File.Dungeon;

        Node3D floors = new() { Name = "Floors" };
        root.AddChild(floors);
        foreach (DungeonRoom room in dungeon.Rooms)
        {
            // Room extents are divided by 1000: MinX 0 and MaxX 8000 give a slab 8 units wide.
            Vector3 size = new((room.MaxX - room.MinX) / 1000f, FloorM, (room.MaxY - room.MinY) / 1000f);
            Vector3 at = WorldSpace.ToScene(room.CentreX, room.CentreY) + new Vector3(0f, -0.05f, 0f);
            floors.AddChild(Block(new BoxMesh { Size = size }, floor, at, 0f));
        }

        Node3D blocks = new() { Name = "Colliders" };
        root.AddChild(blocks);
        foreach (ZoneCollider collider in zone.File.Zone.Colliders)
        {
            blocks.AddChild(ColliderBlock(collider, mat));
        }

        return root;
    }

    /// <summary>
    /// Returns 0 when the node has no "Colliders" child.
    /// </summary>
    public static int ColliderCount(Node3D graybox) => graybox.GetNodeOrNull("Colliders")?.GetChildCount() ?? 0;

    /// <summary>Hidden, not unparented (ADR-033).</summary>
    public static void HideBlocks(Node3D graybox)
    {
        foreach (string part in new[] { "Floors", "Colliders" })
        {
            if (graybox.GetNodeOrNull<Node3D>(part) is { } node)
            {
                node.Visible = false;
            }
        }
    }

    private static MeshInstance3D ColliderBlock(ZoneCollider c, Material mat)
    {
        // Every shape is lifted by half its height so its base rests on y=0.
        float height = c.Low ? LowM : WallM;

        switch (c.Kind)
        {
            case ColliderKind.Circle:
                // A circle becomes a 12-sided cylinder of radius R/1000.
                return Block(
                    new CylinderMesh { TopRadius = c.R / 1000f, BottomRadius = c.R / 1000f, Height = height, RadialSegments = 12 },
                    mat,
                    WorldSpace.ToScene(c.X, c.Y) + new Vector3(0f, height / 2f, 0f),
                    0f);

            case ColliderKind.Box:
                // Box sizes are twice the half-extents, and the yaw comes from the stored sine and
                // cosine via Atan2.
                return Block(
                    new BoxMesh { Size = new Vector3(2 * c.HalfX / 1000f, height, 2 * c.HalfY / 1000f) },
                    mat,
                    WorldSpace.ToScene(c.X, c.Y) + new Vector3(0f, height / 2f, 0f),
                    Mathf.Atan2(c.Sin, c.Cos));

            // Any other kind is drawn as a box along the segment from (X,Y) to (X1,Y1), lengthened
            // by the radius at both ends. With ends 3 units apart on the X axis and R 500, the box
            // is 4 by 1 with yaw 0.
            default:
                Vector3 a = WorldSpace.ToScene(c.X, c.Y);
                Vector3 b = WorldSpace.ToScene(c.X1, c.Y1);
                Vector3 axis = b - a;
                float r = c.R / 1000f;
                return Block(
                    new BoxMesh { Size = new Vector3(axis.Length() + (2f * r), height, 2f * r) },
                    mat,
                    (a + b) / 2f + new Vector3(0f, height / 2f, 0f),
                    Mathf.Atan2(-axis.Z, axis.X));
        }
    }

    /// <summary>
    /// Shadow casting is turned off on every block.
    /// </summary>
    private static MeshInstance3D Block(Mesh mesh, Material mat, Vector3 at, float yaw) =>
        new()
        {
            Mesh = mesh,
            MaterialOverride = mat,
            Position = at,
            Rotation = new Vector3(0f, yaw, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };

    /// <summary>
    /// A nearly fully rough, flat-coloured material shared by all blocks of one kind.
    /// </summary>
    private static StandardMaterial3D Material(Color albedo) =>
        new() { AlbedoColor = albedo, Roughness = 0.95f };
}
