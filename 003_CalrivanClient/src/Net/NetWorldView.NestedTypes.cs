/*
 * Declares shared values and small private types for NetWorldView. These are a vertical offset and
 * colours for hit feedback, bone name lists, a reaction book built from shipped content, and
 * mutable records for drawn bolts and placeholder meshes.
 */
using System.Collections.Generic;
using Godot;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net;

public partial class NetWorldView : Node3D
{
    private static readonly Vector3 DuelFlashHeight = new(0f, 1f, 0f);
    private static readonly Color OwnHitColour = new(1f, 0.98f, 0.93f, 1f);
    private static readonly Color HurtColour = new(1f, 0.32f, 0.24f, 1f);
    private static readonly Color SaveColour = new(0.98f, 0.9f, 0.68f, 1f);
    private static readonly Color CritColour = new(1f, 0.6f, 0.12f, 1f);
    /// <summary>
    /// Overlaps LabTurnBones only on hips, chest and head.
    /// </summary>
    private static readonly string[] LabBones = ["hips", "chest", "head", "hand.L", "hand.R", "foot.L", "foot.R"];
    private static readonly string[] LabTurnBones = ["hips", "chest", "upper_arm.L", "upper_arm.R", "head"];
    private static readonly Color PracticeGuardColour = new(1f, 0.88f, 0.42f, 1f);
    private static readonly Color PracticeDodgeColour = new(0.78f, 0.9f, 1f, 1f);
    /// <summary>
    /// Static readonly, so it is built once and shared by every NetWorldView.
    /// </summary>
    private static readonly ReactionBook s_reactions = HgContent.Reactions(HgContent.Shipped);
    private static readonly StringName s_seeThrough = "see_through";
    /// <summary>
    /// Static, so any material added here is held for all instances, not just one view.
    /// </summary>
    private static readonly List<Material> WarmKept = new();

    private sealed class DrawnBolt
    {
        public int Fx;
        public long Loop;
        public Vector3 Line0;
        public Vector3 Offset;
        public Vector3 At;
        public int LastX;
        public int LastY;
        public int BoltMm;
        public float SplashM;
        public bool FirstOnly;
        public bool Own;
        public bool Ended;
        public int Seen;
    }

    private sealed class Placeholder
    {
        public int Seen;

        /// <summary>
        /// Node and Mesh are fixed at construction; only Seen can change afterwards.
        /// </summary>
        public Placeholder(Node3D node, MeshInstance3D mesh)
        {
            Node = node;
            Mesh = mesh;
        }

        public Node3D Node { get; }

        public MeshInstance3D Mesh { get; }
    }

    private enum WarmStep
    {
        Waiting,
        Drawing,
        Done,
    }
}
