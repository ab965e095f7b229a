using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Godot;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Tests;

/// <summary>
/// Host-side checks of the client's view helpers: the damping wrappers, the keyed view set
/// and its sweep, tree walks, timed effects, node pools, combat effect pools, unshaded
/// materials, and the clip and sound inventories.
/// </summary>
public partial class ViewHelpersProbe : Node
{
    /// <summary>ViewSet + the frame sweep: retains new keys, drops the keys a frame didn't mark, RemoveWhere drops by predicate, and Clear hands back the rest.</summary>
    public string ViewSetRoundTrip()
    {
        var views = new ViewSet<string, List<string>>();
        foreach (var k in new[] { "a", "b", "c" })
        {
            views[k] = new List<string> { k };      // retained
        }

        // Keys are sorted ordinally, so the line does not depend on storage order or culture.
        var frame1 = string.Join(",", views.Keys.OrderBy(k => k, StringComparer.Ordinal));

        views.BeginMarks();
        views.Mark("a");
        views.Mark("c");          // "b" was not observed this frame
        var dropped = new List<string>();
        views.SweepUnmarked(dropped, (v, into) => into.Add(v[0]));
        var frame2 = string.Join(",", views.Keys.OrderBy(k => k, StringComparer.Ordinal));
        var droppedIds = string.Join(",", dropped);
        dropped.Clear();

        views["a"].Add("stale");   // "a" was observed, so it stays; its list gains a word
        views.RemoveWhere("stale", (v, word) => v.Contains(word), v => dropped.Add(v[0]));
        var frame3 = string.Join(",", views.Keys.OrderBy(k => k, StringComparer.Ordinal));
        var removed = string.Join(",", dropped);
        dropped.Clear();

        views.Clear(v => dropped.Add(v[0]));
        return $"frame1={frame1} dropped={droppedIds} kept={frame2} dropped2={removed} cleared={string.Join(",", dropped)} count={views.Count}";
    }

    /// <summary>The ViewMath wrappers are bit-for-bit the formulas they wrap.</summary>
    public string DampMatches()
    {
        var same = 0;
        var total = 0;
        foreach (float delta in new[] { 8f, 10f, 40f, 6f })
        {
            for (int i = 1; i <= 200; i++)
            {
                // The steps run from 0.00037 s up to 200 × 0.00037 = 0.074 s.
                float dt = i * 0.00037f;
                // There are two comparisons per step, so each loop adds 4 × 200 × 2 = 1600 and the
                // report reads out of 3200.
                total += 2;
                // The comparisons use == on purpose: each wrapper must give exactly the same float
                // as the inline formula, so a result that is only close still counts as a
                // mismatch.
                if (ViewMath.Damp(delta, dt) == 1f - Mathf.Exp(-dt * delta))
                {
                    same++;
                }

                if (ViewMath.TurnTowards(0.3f, 2.9f, delta, dt) == Mathf.LerpAngle(0.3f, 2.9f, 1f - Mathf.Exp(-delta * dt)))
                {
                    same++;
                }
            }
        }

        foreach (float T in new[] { 0.08f, 0.1f, 0.25f, 0.6f })
        {
            for (int i = 1; i <= 200; i++)
            {
                float dt = i * 0.00037f;
                total += 2;
                if (ViewMath.DampSeconds(T, dt) == 1f - Mathf.Exp(-dt / T))
                {
                    same++;
                }

                // This is the same value checked against System.MathF rather than Godot's Mathf,
                // and it is counted separately in the total.
                if (ViewMath.DampSeconds(T, dt) == 1f - MathF.Exp(-dt / T))
                {
                    same++;
                }
            }
        }

        return $"same={same}/{total}";
    }

    /// <summary>NodeTree's walks on detached nodes: document order, and the first-of-type + null fallbacks.</summary>
    public string WalkOrder()
    {
        var root = new MeshInstance3D { Name = "root" };
        var left = new MeshInstance3D { Name = "a" };
        var deep = new MeshInstance3D { Name = "a1" };
        var mid = new Node3D { Name = "mid" };
        var right = new MeshInstance3D { Name = "b" };
        var cam = new Camera3D { Name = "cam" };
        root.AddChild(left);
        left.AddChild(deep);
        deep.AddChild(cam);
        root.AddChild(mid);
        mid.AddChild(right);
        // In document order "a1" comes before "b", even though "b" sits less deep.
        string meshes = string.Join(",", NodeTree.Descendants<MeshInstance3D>(root).Select(n => n.Name.ToString()));
        // The only camera sits under "a1", so its parent's name is the expected answer.
        string firstCam = NodeTree.First<Camera3D>(root)?.GetParent().Name ?? "-";
        string noLabel = NodeTree.First<Label3D>(root) == null ? "none" : "found";
        root.Free();                 // nothing parented here reaches the tree, so this frees it all
        return $"meshes={meshes} first={firstCam} label={noLabel}";
    }

    /// <summary>TimedFx: Tick ages the items and retires what the predicate calls expired through the sink, and Clear retires the rest.</summary>
    public string TimedFxRoundTrip()
    {
        var fx = new TimedFx<Fx>();
        var retired = new List<string>();
        fx.Add(new Fx { Id = "a", Life = 2f });
        fx.Add(new Fx { Id = "b", Life = 1f });
        // If Tick adds the step to Age, two 0.5 steps bring "b" (life 1) to 1.0 and it retires,
        // while "a" (life 2) stays.
        bool Expired(List<string> _, Fx x, float __) => x.Age >= x.Life;
        void Retire(List<string> r, Fx x) => r.Add(x.Id);
        fx.Tick(retired, 0.5f, Expired, Retire);
        // The invariant culture keeps the decimal separator as '.' whatever the host's culture is.
        var t1 = string.Join(",", fx.Items.Select(x => string.Create(CultureInfo.InvariantCulture, $"{x.Id}:{x.K}")));
        fx.Tick(retired, 0.5f, Expired, Retire);
        var ret2 = string.Join(",", retired);
        var left = string.Join(",", fx.Items.Select(x => x.Id));
        // The predicate never expires anything, so the reported ages show only what a negative
        // step does to Age.
        fx.Tick(retired, -0.25f, (_, _, _) => false, Retire);
        var noTime = string.Join(",", fx.Items.Select(x => x.Age.ToString(CultureInfo.InvariantCulture)));
        retired.Clear();
        fx.Clear(retired, Retire);
        return $"t1={t1} retired={ret2} left={left} ages={noTime} cleared={string.Join(",", retired)} count={fx.Count}";
    }

    /// <summary>NodePool: Put parks a node, Take hands the same node back, an empty pool answers null, and the pool holds no more than its bound.</summary>
    public string NodePoolReuse()
    {
        // The bound is 1, so the second Put goes past it and the reported spare count shows what
        // the pool kept.
        var pool = new NodePool<Node3D>(1);
        var spare = new Node3D();
        var other = new Node3D();
        // Both go into the tree before they are pooled.
        AddChild(spare);
        AddChild(other);
        pool.Put(spare);
        bool visibleOnPark = spare.Visible;
        pool.Put(other);                           // the pool is already at its bound
        int spareAfter = pool.Spare;
        var again = pool.Take();
        bool sameNode = ReferenceEquals(again, spare);
        bool? reshown = again?.Visible;
        bool emptyNow = pool.Take() == null;
        again?.QueueFree();
        return $"same={sameNode} shown={reshown} hidden={visibleOnPark} spare={spareAfter} empty={emptyNow}";
    }

    /// <summary>CombatFx in the tree: a hit's effects are alive, after their life they go to the spares, a second hit reuses them, and the child count shows what the second hit added.</summary>
    public string CombatFxPools()
    {
        var fx = new CombatFx();
        AddChild(fx);
        void Hit()
        {
            fx.Spark(Vector3.Zero, Colors.White, 6);
            fx.Ring(Vector3.Zero, Colors.Gold);
            fx.Text(Vector3.Up, "PERFECT GUARD", Colors.Gold, 0.9f, 56);
        }
        Hit();
        int alive1 = fx.EffectsAlive;
        // The child count is taken after the first hit, so the reported difference covers only the
        // nodes the second hit adds.
        int kids1 = fx.GetChildCount();
        // 80 ticks of 0.016666668 s come to about 1.33 s, which is longer than the 0.9 passed to
        // Text.
        for (int i = 0; i < 80; i++)
        {
            fx.Tick(0.016666668f);
        }
        int afterLife = fx.EffectsAlive;
        int spare = fx.SpareEffects;
        Hit();                                            // round 2: a second hit
        string result = $"alive={alive1} after={afterLife} spare={spare} reused={fx.SpareEffects} alive2={fx.EffectsAlive} " +
                $"children={fx.GetChildCount() - kids1}";
        fx.QueueFree();                     // anything still parented goes with it
        return result;
    }

    /// <summary>Mats.Unshaded: both materials are unshaded, the transparent one blends with the color's alpha, and both fog flags are reported.</summary>
    public string UnshadedRecipe()
    {
        var ghost = Mats.Unshaded(new Color(1f, 0.5f, 0.25f, 0.5f), true);
        var ink = Mats.Unshaded(Colors.White, false);
        bool shading = ghost.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded
            && ink.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded;
        bool alpha = ghost.Transparency == BaseMaterial3D.TransparencyEnum.Alpha
            && ghost.AlbedoColor.A == 0.5f;
        return $"unshaded={(shading ? 1 : 0)} alpha={(alpha ? 1 : 0)} " +
                $"fog={(ghost.DisableFog ? 0 : 1)}/{(ink.DisableFog ? 0 : 1)}";
    }

    /// <summary>Every Clips name exists in the human animation metadata, and every Clips.Monster name in some other animation metadata file under res://models.</summary>
    public string ClipsExist()
    {
        var have = Keys("res://models/anim_meta_human.json");
        var monster = new HashSet<string>(StringComparer.Ordinal);
        foreach (string file in DirAccess.GetFilesAt("res://models"))
        {
            // The human file is left out, so Clips.Monster names are checked only against the
            // other metadata files.
            if (file.StartsWith("anim_meta_", StringComparison.Ordinal) && file.EndsWith(".json", StringComparison.Ordinal) &&
                file != "anim_meta_human.json")
            {
                monster.UnionWith(Keys("res://models/" + file));
            }
        }
        var missing = Consts(typeof(Clips)).Where(c => !have.Contains(c))
            .Concat(Consts(typeof(Clips.Monster)).Where(c => !monster.Contains(c))).ToList();
        // monster_lists=0 means no other metadata file was found, and then every Monster clip
        // shows as missing.
        return $"clips={Consts(typeof(Clips)).Count + Consts(typeof(Clips.Monster)).Count} monster_lists={(monster.Count > 0 ? 1 : 0)} missing={string.Join(",", missing)}";
    }

    /// <summary>Every Sfx id has an event in res://audio/sfx.json unless it is off on purpose, and the ids that are off on purpose are reported if they are mapped anyway.</summary>
    public string SfxExist()
    {
        using var doc = JsonDocument.Parse(FileAccess.GetFileAsString("res://audio/sfx.json"));
        var events = new HashSet<string>(StringComparer.Ordinal);
        foreach (var event_ in doc.RootElement.GetProperty("events").EnumerateObject())
        {
            events.Add(event_.Name);
        }

        var ids = Consts(typeof(Sfx));
        // An id counts as missing only when it has no event and is not on the off-on-purpose list.
        var missing = ids.Where(id => !events.Contains(id) && !Sfx.OffOnPurpose.Contains(id)).ToList();
        var offButMapped = Sfx.OffOnPurpose.Where(events.Contains).ToList();
        return $"sfx={ids.Count.ToString(CultureInfo.InvariantCulture)} missing={string.Join(",", missing)} off_but_mapped={string.Join(",", offButMapped)}";
    }

    static HashSet<string> Keys(string path)
    {
        using var doc = JsonDocument.Parse(FileAccess.GetFileAsString(path));
        // Only top-level property names are read, and the set stores each name once.
        return doc.RootElement.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Only const string fields are taken; static readonly fields are skipped. GetFields does not
    /// return nested types, so Clips.Monster has to be read on its own.
    /// </summary>
    static List<string> Consts(Type type) =>
        type.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue()!).ToList();

    private sealed class Fx : TimedItem
    {
        public required string Id;
    }
}
