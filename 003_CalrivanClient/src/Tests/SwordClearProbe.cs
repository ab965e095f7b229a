using Godot;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Tests
{
    /// <summary>
    /// Issue 2324's other half: the swords-and-skirts fold hid the <b>body's</b>
    /// head — the CHARACTER head node's own skinned mesh — and left the BLADE
    /// stuck through it mid the run. The one that matters is the one the carried
    /// blade holds: it travels WITH the head — bob, look-dip, the attack drive —
    /// so it is checked against the head's NODE, not the rest pose. The standing
    /// idle, the run and a leaning run are each checked here.
    /// </summary>
    public partial class SwordClearProbe : Node3D
    {
        private ActorKit _kit;
        private const float MinClearCm = 10f;

        public override void _ExitTree()
        {
            _kit?.Release();
        }

        public string Check()
        {
            // Carry 0.5 is passed the same to all three poses, so only blend and lean differ
            // between parts.
            float carry = 0.5f;
            return $"idle={Part(0f, 0f, carry)} run={Part(1f, 0f, carry)} lean={Part(1f, 10f, carry)}";
        }

        private string Part(float blend, float leanDeg, float carry)
        {
            string m = Measure(blend, leanDeg, carry);
            // Reads the "clear_cm" token. "no body" and "no sword" have no '=', so they come back
            // unchanged instead of being parsed.
            string[] pair = m.Split(' ')[0].Split('=');
            return (pair.Length > 1 && float.Parse(pair[1], System.Globalization.CultureInfo.InvariantCulture) >= MinClearCm)
                ? "clear" : m;
        }

        /// <summary>
        /// The worst clearance between the blade's edge vertices and the head
        /// sphere over the swing — the head's rest origin in ITS OWN frame,
        /// the sword posed every frame from the body's skeleton — plus when
        /// it is worst (a fraction of the swing). Negative is a stab.
        /// </summary>
        public string Measure(float blend, float leanDeg, float carry)
        {
            // The kit loads once and is shared by every Measure call. It is released when the
            // probe leaves the tree.
            _kit ??= ActorKit.Load();
            var body = new CharacterActor { Name = "SwordBody" };
            AddChild(body);
            if (!body.Setup(_kit, "human_average", null, Godot.Colors.White, 0f))
                return "no body";
            body.BuildTree(_kit.HumanClips, "idle", "run", System.Array.Empty<string>(),
                null, null, null, "idle");
            body.SwordCarry = carry;
            var sword = body.LoadItem(_kit, "sword");
            if (sword == null) return "no sword";
            body.Attach(sword, "grip.R", Godot.Transform3D.Identity);
            var edge = Vertices(sword);
            var skel = body.Skeleton;
            int head = body.FindBone("head"), grip = skel.FindBone("grip.R");
            var (hp, hr) = HeadSphere(body, head);
            float worst = float.MaxValue;
            int at = 0;
            body.SetLocomotion(blend, 1f);
            // 60 frames at 1/60 s cover one second, so 'at' as a fraction is the time in seconds.
            // For example, frame 30 reports 0.50.
            for (int i = 0; i < 60; i++)
            {
                // a skinny sway sweeps the body hardest; the blade leads with
                // the carrying arm, so its lean is the same signed roll plus
                // the forward head turn (SwordLean)
                if (leanDeg != 0f)
                    body.SetSway(new SwayPose(
                        Godot.Mathf.DegToRad(leanDeg), Godot.Mathf.DegToRad(leanDeg),
                        0f, 0f, 0f, 0f, false));
                body.Step(1 / 60f, 1 / 60f, false);
                // The head-frame centre is carried through the current head pose, so bob and dip
                // move the sphere with it.
                var head2 = skel.GlobalTransform * skel.GetBoneGlobalPose(head) * hp;
                var item = skel.GlobalTransform * skel.GetBoneGlobalPose(grip) * sword.Transform;
                foreach (Vector3 v in edge)
                {
                    // Distance to the sphere surface. A negative value means the vertex is inside
                    // the head.
                    float d = (item * v).DistanceTo(head2) - hr;
                    if (d < worst) { worst = d; at = i; }
                }
            }
            body.QueueFree();
            // Invariant culture keeps '.' as the decimal point, which Part's invariant parse
            // relies on.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"clear_cm={(worst * 100f):F1} at={at / 60f:F2}");
        }

        /// <summary>
        /// The CHARACTER head node's own skinned mesh — what the fold hides —
        /// through the head's rest origin (the point the sword leads to) as a
        /// sphere, in the HEAD NODE's own frame, plus its size. The head
        /// node's frame is the right one HERE: its bone hangs level from the
        /// spine, so the rest origin reads where the face is — the thing the
        /// test must NOT hide the sword in. (The fold's own normalisation
        /// exists because that frame is tilted ~80° BACK: the face lands
        /// under the head's TOP, which is the Fact Sheet bug.)
        /// </summary>
        private static (Vector3 center, float radius) HeadSphere(CharacterActor a, int head)
        {
            var skel = a.Skeleton;
            var rest = skel.GetBoneGlobalRest(head);
            var verts = new System.Collections.Generic.List<Vector3>();
            foreach (var m in NodeTree.Descendants<MeshInstance3D>(a.Model))
            {
                if (m.Mesh == null || m.Skin == null) continue;
                // Mesh space to skeleton space, so the vertices compare directly with the bone's
                // global rest.
                var mt = skel.GlobalTransform.AffineInverse() * m.GlobalTransform;
                foreach (var v in m.Mesh.GetFaces())
                {
                    Vector3 p = mt * v;
                    // Only vertices above the head's rest origin count as head. They are stored in
                    // the head's rest frame.
                    if (p.Y > rest.Origin.Y) verts.Add(rest.AffineInverse() * p);
                }
            }
            // With no skinned vertices above the head, a 0.1 m sphere at the head origin stands
            // in.
            if (verts.Count == 0) return (Vector3.Zero, 0.1f);
            Vector3 c = Vector3.Zero;
            foreach (var v in verts) c += v;
            c /= verts.Count;
            float r = 0f;
            foreach (var v in verts) r += v.DistanceTo(c);
            // The radius is the mean vertex distance, not the maximum, so the sphere sits inside
            // the head's outermost points.
            return (c, r / verts.Count);
        }

        /// <summary>Every 7th vertex of the item's meshes, in the item's own frame.</summary>
        private static System.Collections.Generic.List<Vector3> Vertices(Node3D item)
        {
            var all = new System.Collections.Generic.List<Vector3>();
            foreach (var m in NodeTree.Descendants<MeshInstance3D>(item))
            {
                if (m.Mesh == null) continue;
                var transform = item.GlobalTransform.AffineInverse() * m.GlobalTransform;
                var faces = m.Mesh.GetFaces();
                // GetFaces lists three vertices per triangle, so a stride of 7 samples across
                // triangles rather than whole faces.
                for (int i = 0; i < faces.Length; i += 7) all.Add(transform * faces[i]);
            }
            return all;
        }
    }
}
