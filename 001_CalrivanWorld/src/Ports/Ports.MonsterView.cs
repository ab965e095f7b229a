using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>How ONE species is drawn by the client: a model, its glow swatch, its scale, a
/// free-walk motion and, optionally, its clip rig. Read from the client section of the species
/// data; a species without a motion draws the default free-walking wolf.</summary>
public sealed record MonsterViewDef(
    string Model, string GlowSwatch, int ScalePercent, string Motion, MonsterRigDef Rig)
{
    /// <summary>The motions "MonsterView.motion" may name.</summary>
    public static readonly string[] Motions = ["wolf", "rat", "heavy", "sow", "rooted"];

    /// <summary>The non-attack clips a rig's actions table may name besides its attack roles,
    /// each with its blend category; a higher category wins over a lower one.</summary>
    public static readonly (string Clip, byte Category)[] Extras =
    [
        ("staggered", 8), ("charge_run", 6), ("stunned", 7), ("flinched", 9), ("knocked_down", 10)
    ];

    /// <summary>Each one-shot reaction clip's category: "stagger", "hit" and "knockdown".</summary>
    public static readonly (byte Category, string Clip)[] ReactionClips =
        [(8, "stagger"), (9, "hit"), (10, "knockdown")];

    /// <summary>Parses the client object of one species: the model, the glow swatch (default
    /// "dryrot_glow"), the scale percent (default 100, 10 to 1000), the motion (default "wolf",
    /// one of "Motions") and the optional "rig" section.</summary>
    public static MonsterViewDef Parse(string id, IReadOnlyList<string> roles, JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
            throw new FormatException($"species {id}: client must be an object");
        DefJson.Only(e, ["model", "glow_swatch", "scale_percent", "motion", "rig"]);
        // The rig is parsed while the record is built, so a rig error is reported before any
        // scale, motion or model error.
        var view = new MonsterViewDef(DefJson.Str(e, "model"),
            e.TryGetProperty("glow_swatch", out _) ? DefJson.Str(e, "glow_swatch") : "dryrot_glow",
            DefJson.Int(e, "scale_percent", 100),
            e.TryGetProperty("motion", out _) ? DefJson.Str(e, "motion") : "wolf",
            e.TryGetProperty("rig", out var rig) ? MonsterRigDef.Parse(id, roles, rig) : null);
        // Both ends are inclusive: 10 and 1000 pass, while 9 and 1001 fail.
        if (view.ScalePercent < 10 || view.ScalePercent > 1000)
            throw new FormatException($"species {id}: client scale_percent must be 10 to 1000");
        // The match is exact and case-sensitive, so "Wolf" is rejected.
        if (Array.IndexOf(Motions, view.Motion) < 0)
            throw new FormatException($"species {id}: client motion '{view.Motion}' is not one of {string.Join(", ", Motions)}");
        if (view.Model.Length == 0)
            throw new FormatException($"species {id}: client model must not be empty");
        return view;
    }
}

/// <summary>The client-only clip rig of one species ("MonsterViewDef.Rig"): the idle clip, the
/// free-walking motion's own clip, how fast the model glides, its height at rest in millimetres,
/// and one "MonsterActionViewDef" per named action.</summary>
public sealed record MonsterRigDef(
    string Idle, string Move, int MoveClipMmPerS, int HeightMm,
    IReadOnlyList<MonsterActionViewDef> Actions)
{
    /// <summary>Optional third locomotion clip for a faster gait.</summary>
    public string Run { get; init; }

    /// <summary>The run clip's millimetres of authored run per second; 0 when no run is named.</summary>
    public int RunClipMmPerS { get; init; }

    /// <summary>The optional boss clip; null when none is named.</summary>
    public string Boss { get; init; }

    /// <summary>The boss's per-phase idle variants; null when none are named.</summary>
    public IReadOnlyList<string> PhaseIdles { get; init; }

    /// <summary>The rig's dormant clip; null when none is named.</summary>
    public string Dormant { get; init; }

    /// <summary>The clip shown as the node wakes; null when none is named.</summary>
    public string Wake { get; init; }

    /// <summary>The sound played with the wake clip; null when none is named.</summary>
    public string WakeSound { get; init; }

    /// <summary>Parses the "rig" section of one species' client object. Every action must be a
    /// name some attack role spells or one of the extras above; clip speeds must not be negative,
    /// the height must be positive, and run and its clip speed come together.</summary>
    public static MonsterRigDef Parse(string id, IReadOnlyList<string> roles, JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
            throw new FormatException($"species {id}: client rig must be an object");
        DefJson.Only(e, ["idle", "move", "move_clip_mm_per_s", "run", "run_clip_mm_per_s",
            "height_mm", "boss", "phase_idles", "dormant", "wake", "wake_sound", "actions"]);
        // When "actions" is absent, Actions is an empty list and never null.
        var actions = new List<MonsterActionViewDef>();
        if (e.TryGetProperty("actions", out var acts))
        {
            if (acts.ValueKind != JsonValueKind.Object)
                throw new FormatException($"species {id}: client rig actions must be an object");
            // Actions keep the order in which they appear in the JSON object.
            foreach (var p in acts.EnumerateObject())
            {
                var attack = false;
                // The action is an attack if any role spells its name exactly; repeated roles
                // change nothing.
                foreach (var r in roles) attack |= r == p.Name;
                // A name that is both an attack role and an extra counts as an attack.
                if (!attack && Array.FindIndex(
                        MonsterViewDef.Extras, x => x.Clip == p.Name) < 0)
                    throw new FormatException($"species {id}: client action '{p.Name}' is no attack role ({string.Join(", ", roles)}) " +
                        $"nor one of {string.Join(", ", Array.ConvertAll(MonsterViewDef.Extras, x => x.Clip))}");
                actions.Add(MonsterActionViewDef.Parse(id, p.Name, attack, p.Value));
            }
        }
        var rig = new MonsterRigDef(DefJson.Str(e, "idle"), DefJson.Str(e, "move"),
            DefJson.Int(e, "move_clip_mm_per_s"), DefJson.Int(e, "height_mm"), actions)
        {
            Run = DefJson.OptStr(e, "run"),
            RunClipMmPerS = DefJson.Int(e, "run_clip_mm_per_s", 0),
            Boss = DefJson.OptStr(e, "boss"),
            PhaseIdles = e.TryGetProperty("phase_idles", out var pi) ? DefJson.Strs(e, "phase_idles") : null,
            Dormant = DefJson.OptStr(e, "dormant"),
            Wake = DefJson.OptStr(e, "wake"),
            WakeSound = DefJson.OptStr(e, "wake_sound"),
        };
        // These checks run on the built record, so they apply to authored values and defaults
        // alike.
        if (rig.MoveClipMmPerS < 0 || rig.RunClipMmPerS < 0 || rig.HeightMm <= 0)
            throw new FormatException($"species {id}: client rig clip speeds must not be negative and height_mm must be positive");
        // A run clip and its speed must both be present or both absent, so the run speed is 0
        // exactly when no run clip is named. Naming "run" with a speed of 0 fails, and so does a
        // speed of 300 without "run"; leaving out both passes because the speed defaults to 0.
        if ((rig.Run is null) != (rig.RunClipMmPerS == 0))
            throw new FormatException($"species {id}: client rig run and run_clip_mm_per_s come together");
        return rig;
    }
}
