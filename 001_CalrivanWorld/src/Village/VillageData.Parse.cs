using System.Text.Json;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Village;

/// <summary>One activity: the spots it happens at, the clips it plays, how long it takes,
/// how often it comes round, and what is held and carried while doing it.</summary>
public sealed record VAct(string[] At, string[] Clip, int MinMs, int MaxMs,
                          int EveryMs, string Hold, string Carry);

/// <summary>
/// A job in the village: what is gathered and, if anything, where it is delivered.
/// `cap` is how many take it at once (0 when unset), `shifts` comes in pairs,
/// `post` is an optional spot belonging to the role.
/// </summary>
public sealed record VRole(string Id, VAct Gather, VAct? Deliver, int Cap,
                           int[] Shifts, string Post);

/// <summary>One person in the village, as the world file gives them.</summary>
public sealed record VVillager(int Id, string Name, string Role, string Home,
                               uint Seed, string Build,
                               IReadOnlyDictionary<string, string> Slots);

/// <summary>
/// Everything the village is made of, as the world file wrote it and nothing else:
/// the nav graph from the layouts, the doors and spots over it, what each role
/// and need does, and who the villagers are.
///
/// Every door and every spot is snapped to the nav graph when the data is
/// made, so each of them carries an index into <see cref="Nodes"/>.
/// </summary>
public sealed class VillageData
{
    public int WalkMmPerS { get; private init; } = 1100;

    public List<VPoint> Nodes { get; } = new();
    public List<string> NodeIds { get; } = new();
    public List<(int A, int B)> Links { get; } = new();

    public List<VDoor> Doors { get; } = new();
    public List<VSpot> Spots { get; } = new();
    public List<VRole> Roles { get; } = new();
    public List<VVillager> Villagers { get; } = new();
    public Dictionary<string, VAct> Needs { get; } = new(StringComparer.Ordinal);

    public VillageNav Nav { get; private set; } = new();
    /// <summary>
    /// Linear search. The first match wins, and an unknown id throws, naming it.
    /// </summary>
    public VDoor Door(string id) => Doors.Find(d => d.Id == id)
        ?? throw new InvalidOperationException("village: door " + id);
    public VSpot Spot(string id) => Spots.Find(s => s.Id == id)
        ?? throw new InvalidOperationException("village: spot " + id);
    public VRole Role(string id) => Roles.Find(r => r.Id == id)
        ?? throw new InvalidOperationException("village: role " + id);

    /// <summary>
    /// A number for what this village was drawn from: the world file and every
    /// layout file. 64 bits of FNV-1a over the text as written, so reordering
    /// keys or spacing is a different world. Each text is closed by 0xFF, so no
    /// two inputs can run together into the same sequence.
    /// </summary>
    public ulong SourceHash { get; private init; }
    private static ulong SourceHashOf(string json, string[] layouts)
    {
        ulong h = 14695981039346656037;
        void take(string text)
        {
            // Each UTF-16 char is mixed in whole, not byte by byte, so this does not equal FNV-1a
            // over the UTF-8 bytes.
            foreach (char c in text) { h = (h ^ c) * 1099511628211; }
            h = (h ^ 0xFF) * 1099511628211;
        }
        take(json);
        // Layouts are hashed in the order given, so the same files in another order count as
        // another world.
        foreach (string s in layouts) { take(s); }
        return h;
    }

    /// <summary>
    /// The world as the world file wrote it. A reference to something never
    /// written is reported here, naming it, before anyone waits for it.
    /// </summary>
    public static VillageData Parse(string json, params string[] layouts)
    {
        using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions
        { CommentHandling = JsonCommentHandling.Skip });
        // Every value is copied out into strings and numbers before the document is disposed at
        // return.
        JsonElement root = doc.RootElement;
        var v = new VillageData
        {
            WalkMmPerS = root.TryGetProperty("walk_mm_s", out JsonElement ws)
                ? ws.GetInt32() : 1100,
            SourceHash = SourceHashOf(json, layouts),
        };

        // the nav graph knows nothing of doors or spots, so the doors' stops are
        // worked out first from what the world file gave, and everything else is
        // attached to it afterwards
        var raw = new List<(string Id, VPoint P, int OutX, int OutZ, int W, int H, int Sill)>();
        // A repeated name adds a second door, but Door() returns the first, so the later one can
        // never be found by id.
        foreach (JsonProperty d in root.GetProperty("doors").EnumerateObject())
        {
            JsonElement o = d.Value;
            JsonElement at = o.GetProperty("out");
            raw.Add((d.Name, Pt(o.GetProperty("p")),
                     Mm(at[0]), Mm(at[1]),
                     Mm(o.GetProperty("width")), Mm(o.GetProperty("height")),
                     o.TryGetProperty("sill", out JsonElement sill) ? Mm(sill) : 0));
        }
        var steps = new List<VPoint>();
        var faces = new List<VPoint>();
        foreach (var r in raw)
        {
            // Node stays -1 here; these doors exist only to give Build their step and face points.
            var door = new VDoor(r.Id, r.P, r.OutX, r.OutZ, r.W, r.H, r.Sill, -1);
            steps.Add(door.Step); faces.Add(door.Face);
        }

        // Build must come before any Attach, since both doors and spots are snapped onto the graph
        // it returns.
        VillageNav nav = VillageNav.Build(layouts, steps, faces);
        v.Nav = nav;

        foreach (var r in raw)
        {
            var door = new VDoor(r.Id, r.P, r.OutX, r.OutZ, r.W, r.H, r.Sill, -1);
            v.Doors.Add(door with { Node = nav.Attach(door.Step) });
        }
        foreach (JsonProperty s in root.GetProperty("spots").EnumerateObject())
        {
            JsonElement o = s.Value;
            VPoint at = Pt(o.GetProperty("p"));
            // Without "look", a spot looks at its own position.
            v.Spots.Add(new VSpot(s.Name, at,
                o.TryGetProperty("look", out JsonElement lk) ? Pt(lk) : at,
                nav.Attach(at)));
        }
        // Copied only once every door and spot is attached, so the copy is the graph as it stands
        // after all snapping.
        v.Nodes.AddRange(nav.Nodes); v.Links.AddRange(nav.Links);
        for (int i = 0; i < v.Nodes.Count; i++) { v.NodeIds.Add($"({v.Nodes[i].X}, {v.Nodes[i].Z})"); }

        foreach (JsonProperty n in root.GetProperty("needs").EnumerateObject())
        { v.Needs[n.Name] = Act(n.Value); }

        JsonElement roles = root.GetProperty("roles");
        foreach (JsonProperty r in roles.EnumerateObject())
        {
            JsonElement o = r.Value;
            var shifts = new List<int>();
            foreach (JsonElement x in o.GetProperty("shifts").EnumerateArray()) { shifts.Add(x.GetInt32()); }
            v.Roles.Add(new VRole(r.Name, Act(o.GetProperty("gather")),
                o.TryGetProperty("deliver", out JsonElement dv) ? Act(dv) : null,
                o.TryGetProperty("cap", out JsonElement cp) ? cp.GetInt32() : 0,
                shifts.ToArray(),
                o.TryGetProperty("post", out JsonElement po) ? po.GetString()! : ""));
        }

        foreach (JsonElement vv in root.GetProperty("villagers").EnumerateArray())
        {
            var slots = new Dictionary<string, string>(StringComparer.Ordinal);
            if (vv.TryGetProperty("slots", out JsonElement sl))
            { foreach (JsonProperty p in sl.EnumerateObject()) { slots[p.Name] = p.Value.GetString()!; } }
            v.Villagers.Add(new VVillager(
                vv.GetProperty("id").GetInt32(),
                vv.GetProperty("name").GetString()!,
                vv.GetProperty("role").GetString()!,
                vv.GetProperty("home").GetString()!,
                vv.GetProperty("seed").GetUInt32(),
                vv.TryGetProperty("build", out JsonElement bd) ? bd.GetString()! : "average",
                slots));
        }

        v.Validate();
        return v;
    }

    // checked in name order, not in the order the file set them down, so the
    // check that fails first is the same one on every machine
    private List<string> NeedIdsSorted()
    {
        var ids = new List<string>(Needs.Keys);
        ids.Sort(StringComparer.Ordinal);
        return ids;
    }

    private void Validate()
    {
        foreach (VRole r in Roles)
        {
            foreach (string s in r.Gather.At) { Spot(s); }
            if (r.Deliver is { } d) { foreach (string s in d.At) { Spot(s); } }
            // Shifts must be a non-empty, even-length list. Their values and order are not
            // checked.
            if (r.Shifts.Length == 0 || r.Shifts.Length % 2 != 0)
            { throw new InvalidOperationException("village: shifts of " + r.Id); }
            // posts are spots too; checking them here makes a bad one fail at load
            // rather than only when it's first used
            if (r.Post.Length > 0) { Spot(r.Post); }
        }
        // Roles and villagers keep file order, since both are lists; needs come from a dictionary
        // and are sorted.
        foreach (string n in NeedIdsSorted())
        { foreach (string s in Needs[n].At) { Spot(s); } }
        // A villager's home must name a door, not a spot.
        foreach (VVillager p in Villagers) { Role(p.Role); Door(p.Home); }
    }

    private static VAct Act(JsonElement v)
    {
        // "ms" must have at least two entries, min then max; nothing checks min ≤ max.
        JsonElement ms = v.GetProperty("ms");
        return new VAct(
            Strings(v.GetProperty("at")),
            v.TryGetProperty("clip", out JsonElement c) ? Strings(c) : new[] { "idle" },
            ms[0].GetInt32(), ms[1].GetInt32(),
            v.TryGetProperty("every_ms", out JsonElement e) ? e.GetInt32() : 0,
            v.TryGetProperty("hold", out JsonElement h) ? h.GetString()! : "",
            v.TryGetProperty("carry", out JsonElement cr) ? cr.GetString()! : "");
    }
    private static string[] Strings(JsonElement a)
    {
        var r = new List<string>();
        foreach (JsonElement e in a.EnumerateArray()) { r.Add(e.GetString()!); }
        return r.ToArray();
    }
    /// <summary>
    /// Only the first two elements are read; extra ones are ignored, and fewer throw.
    /// </summary>
    private static VPoint Pt(JsonElement a) => new(Mm(a[0]), Mm(a[1]));

    /// <summary>
    /// A number of metres as it is written, to whole millimetres, rounded, with
    /// no floating point anywhere. Only an optional sign, digits and one point
    /// are accepted; anything else is refused.
    /// </summary>
    internal static int Mm(JsonElement v)
    {
        // The raw text keeps quotes and exponents, so a string such as "1.5" or a number such as
        // 1e3 reaches Digit and is refused.
        string text = v.GetRawText();
        int i = 0;
        bool neg = text.Length > 0 && text[0] == '-';
        if (neg || (text.Length > 0 && text[0] == '+')) { i++; }
        long intpart = 0, frac = 0, scale = 1;
        while (i < text.Length && text[i] != '.') { intpart = checked(intpart * 10 + Digit(text, i)); i++; }
        if (i < text.Length)
        {
            i++;
            while (i < text.Length)
            {
                if (scale < 10000) { frac = frac * 10 + Digit(text, i); }
                else { Digit(text, i); }
                scale *= 10; i++;
            }
        }
        // This value counts tenths of a millimetre: "1.23" gives 10000 + 23 × 100 = 12300, and
        // rounding gives 1230 mm. Digits after the fourth decimal place are checked but dropped,
        // so "0.00049" gives 4, then 0 mm.
        long milli = intpart * 10000 + frac * (10000 / IntMath.Min(scale, 10000));
        // what's past a tenth of a millimetre can't appear once it's rounded
        long r = (milli + 5) / 10;
        // Anything past int range, about 2147 km, throws OverflowException instead of wrapping.
        return checked((int)(neg ? -r : r));
    }
    private static int Digit(string s, int i)
    {
        char c = s[i];
        if (c < '0' || c > '9') { throw new FormatException("village: '" + s + "' is not a plain number of metres"); }
        return s[i] - '0';
    }
}
