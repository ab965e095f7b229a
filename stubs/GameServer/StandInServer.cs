// A plain stand-in of the game's server (see Program.cs): not the world simulation.
using System.Buffers.Binary;
using System.Net;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using Obririx.Net;
using Obririx.Net.Action;
using Obririx.Net.LiteNetLib;

namespace Calrivan.GameServer;

/// <summary>
/// The stand-in's game side of a <see cref="ServerHost"/> on 127.0.0.1: the host's own key check
/// admits or refuses, any proof logs in, each login key's roster lives in memory for the run, the
/// hello is answered with world 1 and key login on, and each tick
/// moves every playing peer by its inputs and sends it a full snapshot.
/// </summary>
public sealed class StandInServer : IServerHandler, IDisposable
{
    const int TickHz = 50;
    const int SnapshotBudget = 1100;
    /// <summary>The world the hello advertises: the client's own default.</summary>
    public const int World = 1;

    /// <summary>One connection; Entity stays 0 until a character is played.</summary>
    sealed class Peer
    {
        public required List<CharacterSummary> Roster;
        public uint Entity;
        public MotionState Motion;
        public readonly Queue<(long Seq, InputEntry Entry)> Inputs = new();
        public long Newest = -1;       // the newest input seq queued, unwrapped; -1 before any
        public long Applied = -1;      // the newest input seq applied
        public long NewestAtMs;
        public ushort SnapshotSeq;
    }

    readonly ServerHost _host;
    readonly ZoneData _zone;
    readonly Dictionary<int, Peer> _peers = [];
    readonly Dictionary<ulong, List<CharacterSummary>> _rosters = [];
    readonly SnapshotBuilder _builder = new();
    readonly byte[] _packet = new byte[SnapshotBudget];
    readonly InputEntry[] _entries = new InputEntry[InputPacket.MaxEntries];
    ulong _nextCharacter = 1;
    uint _nextEntity = 1;
    uint _tick;

    public StandInServer(string key, ZoneData zone)
    {
        _zone = zone;
        _host = new ServerHost(new LiteNetServerTransport(new LiteNetSettings { Bind = IPAddress.Loopback }), this,
            new ServerHostSettings { Key = key, Protocol = BuildInfo.Protocol, Build = BuildInfo.Commit, TickMs = 1000 / TickHz,
                Hello = ServerHello.Probe })
        { HelloAnswer = ServerHello.Answer(true, World) };
    }

    /// <summary>Listens; 0 takes a free port. Returns the port bound.</summary>
    public int Start(int port)
    {
        _host.Start(port);
        return _host.Port;
    }

    /// <summary>Polls and ticks at 50 Hz until stopped.</summary>
    public void Run(CancellationToken stop) => _host.Run(Tick, stop);

    public bool Healthy => true;

    public void OnRefused(IPEndPoint remote, RefusalStage stage) => Console.WriteLine($"refused {remote}: {stage}");

    // A key the host accepts is admitted here, with the roster of the login key its proof names
    // (a key-file login's or redemption's key id; any other proof has key 0); the proof is not
    // checked. Left undecided, the host applies the key's verdict.
    public void OnConnect(ConnectAttempt attempt)
    {
        if (attempt.Verdict != VersionedKey.Verdict.Accept)
        {
            Console.WriteLine($"refused {attempt.Remote}: {attempt.Verdict} (protocol {attempt.Protocol}, build {attempt.Build})");
            return;
        }
        var proof = attempt.Proof;
        ulong login = proof.Length > 8 && (LoginKind)proof[0] is LoginKind.Login or LoginKind.Redeem
            ? BinaryPrimitives.ReadUInt64LittleEndian(proof.AsSpan(1)) : 0;
        if (!_rosters.TryGetValue(login, out var roster)) _rosters[login] = roster = [];
        _peers[attempt.Accept()] = new Peer { Roster = roster };
    }

    public void OnJoin(int peer) { }

    public void OnLeave(int peer, DisconnectInfo info) => _peers.Remove(peer);

    public void OnRateKick(int peer, RateLimiter? limiter) { }

    public void OnPacket(int peer, ReadOnlySpan<byte> data, long nowMs)
    {
        if (data.IsEmpty || !_peers.TryGetValue(peer, out var p)) return;
        try
        {
            var r = new WireReader(data[1..]);
            if (data[0] == (byte)PacketType.CharacterRequest) Character(peer, p, CharacterRequestPacket.Read(ref r, out bool nameOk), nameOk);
            else if (data[0] == (byte)PacketType.Input && p.Entity != 0) Queue(p, ref r, nowMs);
            // Every other packet is left unanswered.
        }
        catch (FormatException)
        {
            _host.ReportMalformed(peer);
        }
    }

    /// <summary>List, create, delete and play against the login key's roster; a played character is welcomed.</summary>
    void Character(int peer, Peer p, CharacterRequestPacket q, bool nameOk)
    {
        var roster = p.Roster;
        string code = "";
        int at = roster.FindIndex(c => c.Id == q.CharacterId);
        switch (q.Op)
        {
            case CharacterOp.Create when !nameOk || q.Look.Name.Length == 0: code = "name"; break;
            case CharacterOp.Create when roster.Count >= CharacterReplyPacket.MaxCharacters: code = "full"; break;
            case CharacterOp.Create:
                roster.Add(new CharacterSummary { Id = _nextCharacter++, Level = 1, Look = q.Look });
                break;
            case CharacterOp.Delete when at < 0 || roster[at].Look.Name != q.Look.Name: code = "unknown"; break;
            case CharacterOp.Delete: roster.RemoveAt(at); break;
            case CharacterOp.Play when at < 0: code = "unknown"; break;
        }
        var reply = new CharacterReplyPacket { Seq = q.Seq, Op = q.Op, Code = code, Characters = code.Length == 0 ? [.. roster] : [] };
        var buffer = new byte[CharacterReplyPacket.MaxSize];
        _host.Send(peer, buffer.AsSpan(0, reply.Write(buffer)), Delivery.ReliableOrdered);
        if (q.Op != CharacterOp.Play || code.Length != 0) return;

        if (p.Entity == 0)
        {
            p.Entity = _nextEntity++;
            p.Motion = new MotionState { X = _zone.SpawnX, Y = _zone.SpawnY };
        }
        var tuning = CombatTuning.Default;
        var welcome = new WelcomePacket
        {
            EntityIndex = p.Entity, EntityGeneration = 1, Tick = _tick, TickHz = TickHz, SnapshotHz = TickHz,
            TelegraphTicks = (ushort)tuning.TelegraphTicks, IFrameMs = (ushort)tuning.IFrameMs,
            PerfectGuardMs = (ushort)tuning.PerfectGuardMs, GuardCooldownMs = (ushort)tuning.GuardCooldownMs,
            RewindCapMs = (ushort)tuning.RewindCapMs, CommitWindowMs = (ushort)tuning.CommitWindowMs,
            ZoneHash = _zone.Hash(), Epoch = 0, Build = BuildInfo.Commit,
        };
        _host.Send(peer, buffer.AsSpan(0, welcome.Write(buffer)), Delivery.ReliableOrdered);
        Console.WriteLine($"peer {peer} plays {roster[at].Look.Name} as entity {p.Entity}");
    }

    /// <summary>Queues the entries not seen before: the client resends each until it is acked.</summary>
    void Queue(Peer p, ref WireReader r, long nowMs)
    {
        int n = InputPacket.Read(ref r, out _, _entries);
        for (int i = 0; i < n; i++)
        {
            // The 16-bit seq read against the newest one queued.
            long seq = p.Newest < 0 ? _entries[i].Seq : Seq16.Unwrap(_entries[i].Seq, p.Newest);
            if (seq <= p.Newest) continue;
            p.Newest = seq;
            p.NewestAtMs = nowMs;
            p.Inputs.Enqueue((seq, _entries[i]));
        }
    }

    /// <summary>One tick: every queued input is applied as the client predicts it, then every
    /// playing peer gets a snapshot of all playing peers with its own state behind.</summary>
    bool Tick(long nowMs)
    {
        _tick++;
        foreach (var p in _peers.Values)
            while (p.Inputs.TryDequeue(out var input))
            {
                var e = input.Entry;
                p.Applied = input.Seq;
                // A move the rules refuse keeps the previous intent.
                if (PlayerMotion.MoveAllowed(e.Vx, e.Vy, e.Sprint))
                {
                    p.Motion.IntentVx = e.Vx;
                    p.Motion.IntentVy = e.Vy;
                    p.Motion.Sprint = e.Sprint;
                }
                PlayerMotion.Integrate(ref p.Motion, p.Applied, _zone.Collision);
            }

        var rows = new List<EntityState>();
        foreach (var p in _peers.Values)
            if (p.Entity != 0)
                rows.Add(new EntityState { Id = p.Entity, Kind = (byte)BodyKind.Player, Gen = 1, Hp = 100, Facing = p.Motion.Facing,
                    Qx = Quant.Q(p.Motion.X), Qy = Quant.Q(p.Motion.Y) });
        rows.Sort((a, b) => a.Id.CompareTo(b.Id));
        EntityState[] current = [.. rows], known = new EntityState[current.Length];

        Span<byte> tail = stackalloc byte[OwnState.Size];
        foreach (var (peer, p) in _peers)
        {
            if (p.Entity == 0) continue;
            var m = p.Motion;
            new OwnState
            {
                X = m.X, Y = m.Y, Facing = m.Facing, IntentVx = m.IntentVx, IntentVy = m.IntentVy,
                NewestInputSeq = (ushort)p.Applied, HoldMs = (ushort)Math.Min(nowMs - p.NewestAtMs, ushort.MaxValue),
                // Before any input is applied there is no seq to echo.
                Flags = p.Applied >= 0 ? OwnState.FlagAcked : (byte)0, Stamina = 100,
                Flags2 = m.Sprint ? OwnState.Flag2Sprint : (byte)0,
            }.Write(tail);
            p.SnapshotSeq = EntityFrame.Next(p.SnapshotSeq);
            var header = new SnapshotHeader { Tick = _tick, Seq = p.SnapshotSeq, BaseSeq = SnapshotHeader.FullSend,
                AckInput = (ushort)p.Applied, Epoch = 0 };
            var stats = _builder.Build(default, current, default, header, SnapshotBudget, _packet, known, out _, tail);
            _host.Send(peer, _packet.AsSpan(0, stats.Bytes), Delivery.Sequenced);
        }
        return true;
    }

    public void Dispose() => _host.Dispose();
}
