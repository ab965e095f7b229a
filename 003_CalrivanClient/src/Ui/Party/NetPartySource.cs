/*
 * Adapts the networked client into the party source that the HUD reads. Poll rebuilds member and
 * invite views from the client's party frames and member list, which are paired by index, and also
 * lets the inspect reader check for an answer. The views are turned into a string key, and Changed
 * fires only when that key differs from the previous poll or when the inspect view changes.
 * Commands go to the client when it exists and are dropped otherwise, and ready checks are not
 * supported. PartyPlaces maps a place id to a display key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Calrivan.Client.Net;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Party;

/// <summary>
///     現在地を、名のある区域の語へ置き換える。<br />
///     知らない区域はダンジョンの語、地上は空を返す。
/// </summary>
public static class PartyPlaces
{
    public const string UnknownDungeon = "ui.party.place_dungeon";

    /// <summary>名を出せる区域ごとの鍵語。</summary>
    private static readonly (uint Place, string Key)[] Known =
    [
        ((uint)ContentId.Hash("tardale:rootcellar"), "place.tardale.rootcellar"),
        ((uint)ContentId.Hash("tardale:sunken_mine"), "place.tardale.sunken_mine"),
        ((uint)ContentId.Hash("tardale:drowned_crypt"), "place.tardale.drowned_crypt"),
    ];

    public static string KeyFor(uint place)
    {
        // Zero is the surface and gets an empty key; any nonzero id not in Known falls back to the
        // generic dungeon key.
        if (place == 0) return "";
        foreach (var (p, key) in Known)
            if (p == place) return key;
        return UnknownDungeon;
    }
}

/// <summary>
///     ネット越しのパーティの読み取り。<br />
///     毎回読み直して写し、変わったときだけ知らせる。
///     HUD は写しを読むだけで、ここの接続を知らない。
/// </summary>
public sealed class NetPartySource : IPartySource, IPolledSource
{
    private readonly NetSimHost _host;
    private readonly string _noName;
    private readonly InspectReader _inspect = new();
    private readonly StringBuilder _key = new();
    private string _last = "";

    public NetPartySource(NetSimHost host, string noName)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _noName = noName;
        _inspect.Changed += () => Changed?.Invoke();
    }

    public IReadOnlyList<PartyMemberView> Members => _members;
    public PartyInviteView? Invite { get; private set; }

    /// <summary>ネットのパーティに準備確認はない。</summary>
    public bool HasReadyCheck => false;

    /// <summary>準備確認の発信元はないので、空で返す。</summary>
    public ReadyCheckView? ReadyCheck => null;

    public long NowMs => Environment.TickCount64;

    public event Action? Changed;

    private PartyMemberView[] _members = [];

    /// <summary>何もしない。</summary>
    public void StartReadyCheck()
    {
    }

    /// <summary>答えは受けない。</summary>
    public void AnswerReadyCheck(bool accept)
    {
    }

    /// <summary>捨てるものはない。</summary>
    public void ClearReadyCheck()
    {
    }

    public void AnswerInvite(bool accept) => _host.Client?.AnswerInvite(accept);
    public void Leave() => _host.Client?.LeaveParty();

    public void InviteNearest() => _host.Client?.InviteNearest();

    public void Kick(string memberId)
    {
        // Member ids are the decimal character ids produced in Poll; NumberStyles.None rejects
        // signs, spaces and anything else, so a malformed id is ignored.
        if (ulong.TryParse(memberId, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            _host.Client?.KickFromParty(id);
    }

    public void Promote(string memberId)
    {
        if (ulong.TryParse(memberId, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            _host.Client?.PromoteInParty(id);
    }

    /// <summary>最後に届いた装備の写し。</summary>
    public InspectView? Inspected => _inspect.Inspected;

    /// <summary>名前の合う仲間を探し、その装備を聞く。自分は聞かない。</summary>
    public void Inspect(string memberId)
    {
        if (_host.Client is not { } c) return;
        var frames = c.PartyFrames();
        var members = c.PartyMembers;
        // Frames and members are paired by index, and the loop stops at the shorter array.
        for (var i = 0; i < frames.Length && i < members.Length; i++)
        {
            if (frames[i].Self) continue;
            if (frames[i].CharacterId.ToString(CultureInfo.InvariantCulture) != memberId) continue;
            _inspect.Ask(c, members[i].Entity, memberId, Named(frames[i].Name));
            return;
        }
    }

    public void ClearInspect() => _inspect.Clear();

    public void Poll()
    {
        // 装備の答えもここで読む。
        if (_host.Client is { } client) _inspect.Poll(client);

        var frames = _host.Client?.PartyFrames() ?? [];
        var members = _host.Client?.PartyMembers ?? [];
        var map = new PartyMemberView[frames.Length];
        for (var i = 0; i < frames.Length; i++)
        {
            var f = frames[i];
            // A frame with no matching member entry reads as place 0, the surface.
            var place = (uint)(i < members.Length ? members[i].Place : 0);
            map[i] = new PartyMemberView(
                f.CharacterId.ToString(CultureInfo.InvariantCulture),
                Named(f.Name),
                Math.Max(0, f.HealthPercent), 100,
                f.Leader, f.Online, f.Self, f.HealthPercent >= 0, f.Down,
                PartyPlaces.KeyFor(place));
        }

        var p = _host.Client?.Invite;
        // The leader index is clamped to the last member, so Leader 5 with 3 members names member
        // 2; an invite with no members yields no invite view.
        var invite = p is { Members.Length: > 0 } snap
            ? new PartyInviteView(Named(snap.Members[Math.Min(snap.Leader, (byte)(snap.Members.Length - 1))].Name), snap.Members.Length)
            : null;

        _key.Clear();
        // The key is built from each view's ToString, so change detection is only as fine as those
        // strings; equal text means no event even though the array is new.
        foreach (var m in map) _key.Append(m).Append('|');
        _key.Append(invite);
        var key = _key.ToString();
        if (key == _last) return;
        _last = key;
        _members = map;
        Invite = invite;
        Changed?.Invoke();
    }

    private string Named(string name) => string.IsNullOrWhiteSpace(name) ? _noName : name;
}
