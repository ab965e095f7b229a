using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Calrivan.Client.Net.Views;

/// <summary>One impact landed on you: its weapon and material sounds, the blow's key, and
/// whether it killed, crit, or carries a whoosh layer.</summary>
public readonly record struct OwnHit(
    string Weapon,
    string Material,
    string BlowKey,
    bool Kill,
    bool Crit,
    bool Whoosh);

/// <summary>
/// The hit feedback's one decision — the effective sound for an impact LANDED ON YOU
/// (spec 2026-08-06): crit over material, kill over everything. OWN hit only; the local
/// <c>is_kill</c> stands in for the authored kill source. Pure, presentation-only.
/// </summary>
public sealed class HitOutcomes
{
    /// <summary>
    /// This key is used both as a blow key in the body set and as the JSON child holding the kill
    /// sound.
    /// </summary>
    public const string KillKey = "kill";
    private const float MsPerSecond = 1000f;

    /// <summary>The schema's default "max_layers"; <see cref="Compose"/> lowers it by one
    /// for a whoosh layer.</summary>
    public int MaxLayers
    {
        get;
        private init;
    } = 5;

    public string CritSound
    {
        get;
        private init;
    } = "hit_crit";

    public string BodySound
    {
        get;
        private init;
    } = "hit_body";

    public string KillSound
    {
        get;
        private init;
    } = "hit_kill";

    /// <summary>The blow keys that layer the body sound; "kill" layers it on any kill.</summary>
    private readonly HashSet<string> _bodyOn = new HashSet<string>(StringComparer.Ordinal)
    {
        "heavy", "chop", "kill", "arrow", "true_shot", "rune",
    };

    public IReadOnlyCollection<string> BodyOn
    {
        get { return this._bodyOn; }
    }

    public float CritFlashMix
    {
        get;
        private init;
    } = 0.8f;

    public float CritFlashS
    {
        get;
        private init;
    } = 0.033f;

    public float CritBurstScale
    {
        get;
        private init;
    } = 2f;

    public (float r, float g, float b) CritColour
    {
        get;
        private init;
    } = (1f, 0.8f, 0.3f);

    /// <summary>The counter burst's orange.</summary>
    public (float r, float g, float b) CounterColour
    {
        get;
        private init;
    } = (1f, 0.42f, 0.2f);

    public int CounterSparks
    {
        get;
        private init;
    } = 34;

    public int BurstCap
    {
        get;
        private init;
    } = 64;

    /// <summary>
    /// The layers in order: weapon, material, crit, body, kill — each only while room is
    /// left under the layer cap (less one for a whoosh). Returns the layer count, whoosh
    /// included.
    /// </summary>
    public int Compose(in OwnHit hit, List<String> into)
    {
        // The caller's list is a reusable buffer, and its earlier contents are discarded.
        into.Clear();
        // A whoosh takes one slot of the cap, but it is not added to the list.
        int room = (MaxLayers - (hit.Whoosh ? 1 : 0));
        // Call order is priority: once room runs out, later layers drop. For example, with
        // MaxLayers 5 and a whoosh, room is 4, so weapon, material, crit and body fit, kill is
        // dropped, and the method returns 5.
        Add(into, room, hit.Weapon);
        Add(into, room, hit.Material);
        if (hit.Crit)
            Add(into, room, this.CritSound);
        // A kill layers the body sound only while "kill" is still in the configured set.
        if (((hit.Kill && this._bodyOn.Contains(KillKey))
                    || this._bodyOn.Contains(hit.BlowKey)))
            Add(into, room, this.BodySound);
        if (hit.Kill)
            Add(into, room, this.KillSound);
        return (into.Count
                    + (hit.Whoosh ? 1 : 0));
    }

    private static void Add(List<String> into, int room, String id)
    {
        // Null or empty ids are skipped and use no room.
        if ((String.IsNullOrEmpty(id)
                    || (into.Count >= room)))
            return;
        into.Add(id);
    }

    /// <summary>
    /// Parse takes every fallback from this instance.
    /// </summary>
    public static HitOutcomes Default { get; } = new HitOutcomes();

    /// <summary>
    /// One authored block (data/hit_outcomes.json): every key optional — an absent key
    /// keeps its compiled value, a present one replaces it. Failure on a malformed block
    /// is the caller's.
    /// </summary>
    public static HitOutcomes Parse(JsonElement o)
    {
        HitOutcomes d = HitOutcomes.Default;
        JsonElement crit = Child(o, "crit");
        JsonElement body = Child(o, "body");
        JsonElement counter = Child(o, "counter");
        // Each absent key keeps Default's value. max_layers must be at least 2, so a whoosh still
        // leaves one slot. flash_ms is authored in milliseconds and stored in seconds, so the
        // 0.033 s default reads back as 33 ms.
        HitOutcomes h = new HitOutcomes()
        {
            MaxLayers = HitOutcomes.Int(o, "max_layers", d.MaxLayers, 2),
            CritSound = HitOutcomes.Text(crit, "sound", d.CritSound),
            CritFlashMix = HitOutcomes.Num(crit, "flash_mix", d.CritFlashMix),
            CritFlashS = (HitOutcomes.Num(crit, "flash_ms",
                                (d.CritFlashS * MsPerSecond))
                        / MsPerSecond),
            CritBurstScale = HitOutcomes.Num(crit, "burst_scale", d.CritBurstScale),
            CritColour = HitOutcomes.Rgb(crit, "colour", d.CritColour),
            BodySound = HitOutcomes.Text(body, "sound", d.BodySound),
            KillSound = HitOutcomes.Text(HitOutcomes.Child(o, KillKey), "sound", d.KillSound),
            CounterColour = HitOutcomes.Rgb(counter, "colour", d.CounterColour),
            CounterSparks = HitOutcomes.Int(counter, "sparks", d.CounterSparks, 1),
            BurstCap = HitOutcomes.Int(o, "burst_cap", d.BurstCap, 1),
        };
        // A present "on" replaces the whole set rather than merging into it. An empty array means
        // no blow key layers the body sound.
        if (((body.ValueKind == JsonValueKind.Object)
                    && body.TryGetProperty("on", out JsonElement on)))
        {
            h._bodyOn.Clear();
            foreach (JsonElement k in on.EnumerateArray())
            {
                // A null entry fails the whole parse. Duplicate entries collapse in the set.
                h._bodyOn.Add((k.GetString()
                            ?? throw new FormatException("outcomes.body.on: null key")));
            }
        }

        return h;
    }

    private static JsonElement Child(JsonElement o, String name)
    {
        // A missing child becomes a default element whose kind is not Object, so the helpers treat
        // it as absent.
        return o.TryGetProperty(name, out JsonElement v)
            ? v
            : default;
    }

    private static float Num(JsonElement o, String name, float fallback)
    {
        return (((o.ValueKind == JsonValueKind.Object)
                    && o.TryGetProperty(name, out JsonElement v))
            ? v.GetSingle()
            : fallback);
    }

    private static int Int(JsonElement o, String name, int fallback, int min)
    {
        // GetInt32 throws on a non-integer value.
        int v = (((o.ValueKind == JsonValueKind.Object)
                    && o.TryGetProperty(name, out JsonElement e))
            ? e.GetInt32()
            : fallback);
        // The minimum also applies to the fallback, not just to authored values.
        if ((v < min))
            throw new FormatException($"outcomes: \"{name}\" {v} is under {min}");
        return v;
    }

    private static String Text(JsonElement o, String name, String fallback)
    {
        // A JSON null keeps the fallback.
        return (((o.ValueKind == JsonValueKind.Object)
                    && o.TryGetProperty(name, out JsonElement v))
            ? (v.GetString()
                ?? fallback)
            : fallback);
    }

    private static (float, float, float) Rgb(JsonElement o,
                                             String name,
                                             (float, float, float) fallback)
    {
        // Only the first three entries are read; any extras are ignored.
        return (((o.ValueKind == JsonValueKind.Object)
                    && o.TryGetProperty(name, out JsonElement c))
            ? (c[0].GetSingle(),
               c[1].GetSingle(),
               c[2].GetSingle())
            : fallback);
    }
}

/// <summary>The presentation-only burst budget: decoration starts bounded so a
/// crowd cannot load an unbounded pool, an over-cap feedback start DROPS and
/// counts, and exempt starts may exceed the cap and are counted apart.</summary>
public sealed class BurstBudget
{
    public int Cap
    {
        get;
        // Cap can change at runtime. If it drops below Live, non-exempt starts are refused until
        // Live falls under the new cap.
        set;
    }

    public int Live
    {
        get;
        private set;
    }

    public int Peak
    {
        get;
        private set;
    }

    public int Dropped
    {
        get;
        private set;
    }

    public int ExemptOverCap
    {
        get;
        private set;
    }

    public BurstBudget(int cap)
        : base()
    {
        this.Cap = cap;
    }

    public bool TryStart(bool exempt)
    {
        // Reaching the cap is enough to refuse; Live does not have to exceed it.
        if ((this.Live >= this.Cap))
        {
            if (!exempt)
            {
                this.Dropped++;
                return false;
            }

            // An exempt start still runs, so Live can exceed Cap.
            this.ExemptOverCap++;
        }

        this.Live++;
        // Peak is a high-water mark that is never reset.
        this.Peak = Math.Max(this.Peak, this.Live);
        return true;
    }

    public void Ended()
    {
        // The floor at zero keeps an unmatched Ended from driving Live negative.
        this.Live = Math.Max((this.Live - 1), 0);
    }

    public String Report()
    {
        // Invariant formatting keeps the log line the same in every locale.
        return System.FormattableString.Invariant(System.Runtime.CompilerServices.FormattableStringFactory.Create("live={0} peak={1} cap={2} dropped={3} exempt_over={4}", new Object[]{
                        this.Live,
                        this.Peak,
                        this.Cap,
                        this.Dropped,
                        this.ExemptOverCap}));
    }
}
