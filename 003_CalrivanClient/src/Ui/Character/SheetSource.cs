using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Net;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Character;

/// <summary>
/// Where the character sheet's numbers come from. The room reads this
/// seam, never the wire: live runs read the server-derived
/// <see cref="StatsPacket"/> the client already receives; the editor
/// preview derives effective stats in <see cref="FakeCharacterSource"/>.
/// Version moves when the stats do, so the room re-lays out only on a
/// real change.
/// <para>
/// <see cref="Stats"/> is null before the character exists — the room then
/// shows nothing, never a fabricated snapshot.
/// </para>
/// </summary>
public interface ICharacterSource
{
    StatsPacket? Stats { get; }

    int Version { get; }

    /// <summary>The character's skill log, as (level, xp) reported by the
    /// server. Empty by default, so sources without skills need not
    /// implement it.</summary>
    IReadOnlyList<SkillXpEntry> Skills => Array.Empty<SkillXpEntry>();
}

/// <summary>Live: the connected <see cref="GameClient"/>'s server-derived
/// stats. Resolved per read so a late connect still shows the real
/// sheet.</summary>
public sealed class NetCharacterSource : ICharacterSource
{
    private readonly Func<GameClient?> _client;

    public NetCharacterSource(NetSimHost host)
        : this(() => host.Client)
    {
    }

    public NetCharacterSource(Func<GameClient?> client)
    {
        // _client is called on every read, so it can never be null.
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public StatsPacket? Stats
    {
        get
        {
            GameClient? c = _client();
            // With a client but no stats yet, this returns null rather than a default packet, so
            // the room shows nothing.
            return c is { HasStats: true } ? c.OwnStats : null;
        }
    }

    /// <summary>
    /// Reports -1 while there is no client, so the first connect changes the version and triggers a
    /// re-layout.
    /// </summary>
    public int Version => _client()?.StatsUpdates ?? -1;

    public IReadOnlyList<SkillXpEntry> Skills =>
        _client() is { Welcomed: true } c ? c.Skills : Array.Empty<SkillXpEntry>();
}

/// <summary>
/// Editor preview: effective stats = the canned base pack plus the change
/// in the worn items' declared bonuses since construction.
/// </summary>
public sealed class FakeCharacterSource : ICharacterSource
{
    /// <summary>The canned skill log the preview shows
    /// (woodcutting, carpentry, foraging, cooking).</summary>
    public IReadOnlyList<SkillXpEntry> Skills { get; } = new[]
    {
        new SkillXpEntry(ContentId.Hash("base:woodcutting"), 346, 5),
        new SkillXpEntry(ContentId.Hash("base:carpentry"), 126, 3),
        new SkillXpEntry(ContentId.Hash("base:foraging"), 216, 4),
        new SkillXpEntry(ContentId.Hash("base:cooking"), 49, 2),
    };

    private static readonly StatsPacket Base = new StatsPacket
    {
        Level = 3,
        Xp = 420,
        XpToNext = 1_000,
        Might = 12, Finesse = 9, Lore = 7, Vigour = 11,
        HealthMax = 640,
        StaminaMax = 100, StaminaPerSecond = 24,
        FocusCap = 3,
        ArmourPerMille = 85, Poise = 20, RotResistance = 5,
        CritPerMille = 50,
        WeightClass = 1,
    };

    private readonly Func<IEnumerable<Items.ItemView>>? _worn;
    private readonly Items.ItemView[] _baseline;

    /// <param name="worn">the worn items this preview derives from (re-read
    /// each <see cref="Stats"/> query); null = the canned base exactly.</param>
    public FakeCharacterSource(Func<IEnumerable<Items.ItemView>>? worn = null)
    {
        _worn = worn;
        // The baseline is captured once: what is worn at construction
        // belongs to the base, not on top of it.
        _baseline = worn?.Invoke().ToArray() ?? Array.Empty<Items.ItemView>();
    }

    public StatsPacket? Stats
    {
        get
        {
            if (_worn is null)
                return Base;
            // The worn items are re-read on every query, so equipping in the editor shows up
            // without rebuilding the source.
            Items.ItemView[] now = _worn().ToArray();
            // The change is relative to what was worn at construction. For example, worn Might
            // bonuses of +1 then and +3 now give 12 + 2 = 14.
            int Change(string key) => Sum(now, key) - Sum(_baseline, key);
            StatsPacket s = Base;
            // Clamps to zero before the uint cast, so 12 with a change of -15 shows 0 instead of
            // wrapping to a huge value.
            s.Might          = (uint)Math.Max(0, Base.Might + Change("stat.might"));
            s.Finesse        = (uint)Math.Max(0, Base.Finesse + Change("stat.finesse"));
            s.Lore           = (uint)Math.Max(0, Base.Lore + Change("stat.lore"));
            s.Vigour         = (uint)Math.Max(0, Base.Vigour + Change("stat.vigour"));
            s.ArmourPerMille = (uint)Math.Max(0, Base.ArmourPerMille + Change("stat.armour"));
            return s;
        }
    }

    // Moves whenever one of the derived stats does.
    public int Version
    {
        get
        {
            StatsPacket? s = Stats;
            // Only these five stats can change in the preview, so they are all the hash needs.
            return s is { } v ? HashCode.Combine(v.Might, v.Finesse, v.Lore,
                v.Vigour, v.ArmourPerMille) : 0;
        }
    }

    private static int Sum(IEnumerable<Items.ItemView> items, string key) =>
        items.Sum(i => i?.Stats.Where(s => s.Key == key).Sum(s => s.Value) ?? 0);
}
