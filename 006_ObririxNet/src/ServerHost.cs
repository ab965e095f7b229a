/*
 * Hosts a server over an injected transport. The transport's Poll calls back into the
 * IServerEvents methods here, which screen connection requests, track connected peers, pace
 * packets through per-peer limiters and answer unconnected probes before handing events to the
 * handler. Refusal payloads are built once in the constructor, and all limiter time comes from
 * NowMs, counted from construction. Run alternates Poll with the caller's tick every TickMs until
 * it is cancelled or the tick returns false.
 */
using System.Net.Sockets;
using System.Threading;

namespace Obririx.Net;

/// <summary>Хост сервера: порт, подключения, лимиты и ответы на запросы без подключения.</summary>
public sealed class ServerHost : IServerEvents, IDisposable
{
    private readonly IServerTransport _transport;
    private readonly IServerHandler _handler;
    private readonly ServerHostSettings _s;
    private readonly ConnectGuard _guard;
    private readonly PeerLimiters _limits;
    private readonly byte[] _rateKickData;
    private readonly byte[] _throttledData;
    private readonly byte[] _maintenanceData;
    private readonly byte[] _mismatchData;
    private readonly long _t0 = System.Diagnostics.Stopwatch.GetTimestamp();
    /// <summary>
    /// Indexed by peer id and grown on demand in OnConnected; ids past its length read as not
    /// connected.
    /// </summary>
    private bool[] _connected = new bool[64];

    public ServerHost(IServerTransport transport, IServerHandler handler, ServerHostSettings settings)
    {
        // A bad TickMs fails here at construction instead of later when Run reaches TickLoop.
        if (settings.TickMs < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(settings), "TickMs must be at least 1");
        }
        _transport = transport;
        _handler = handler;
        _s = settings;
        // Connection throttling and packet pacing are optional. Without their settings these
        // fields stay null and every check that uses them is skipped.
        if (settings.ConnectPerSource is PacketLimit guard)
        {
            _guard = new ConnectGuard(guard);
        }
        if (settings.RatePolicy != null)
        {
            _limits = new PeerLimiters(settings.RatePolicy);
        }
        _rateKickData = RefusalData.Write(settings.RateKickCode);
        _throttledData = RefusalData.Write(settings.ThrottledCode);
        _maintenanceData = RefusalData.Write(settings.MaintenanceCode);
        // The mismatch reply is built once from the server's own protocol and build.
        _mismatchData = VersionedKey.RejectData(settings.Protocol, settings.Build, settings.MaxBuildLength);
    }
    public ServerHostSettings Settings => _s;
    public IServerTransport Transport => _transport;
    public int Port => _transport.Port;
    public int ConnectedCount => _transport.ConnectedCount;

    /// <summary>Монотонные миллисекунды от старта хоста; ось времени для лимитеров и тиков.</summary>
    public long NowMs => System.Diagnostics.Stopwatch.GetElapsedTime(_t0).Ticks / TimeSpan.TicksPerMillisecond;

    /// <summary>Идёт ли сейчас обслуживание.</summary>
    public bool Maintenance { get; set; }

    /// <summary>
    /// Bytes sent in reply to Hello probes; while this is null, probes get no reply at all.
    /// </summary>
    public byte[] HelloAnswer { get; set; }

    /// <summary>Пакетов, отброшенных лимитером.</summary>
    public long RateDropped { get; private set; }

    /// <summary>Случаев кика по лимиту.</summary>
    public long RateKicks { get; private set; }
    public void Start(int port)
    {
        if (!_transport.Start(port))
        {
            // Any failed start is reported as AddressAlreadyInUse.
            throw new SocketException((int)SocketError.AddressAlreadyInUse);
        }
    }

    /// <summary>Прокачивает транспорт, передавая его события этому хосту.</summary>
    public void Poll() => _transport.Poll(this);

    /// <summary>Запускает цикл до отмены: опрос транспорта, тик и ожидание по дедлайну.</summary>
    public long Run(Func<long, bool> tick, CancellationToken stop)
    {
        // Polling comes before the tick, and the tick receives NowMs, the same time axis the
        // limiters use.
        return TickLoop.Run(_s.TickMs, () =>
        {
            Poll();
            return tick(NowMs);
        }, stop);
    }

    /// <summary>Подключён ли узел сейчас.</summary>
    public bool IsConnected(int peer)
    {
        return peer >= 0 && peer < _connected.Length && _connected[peer];
    }

    /// <summary>Отправка одному узлу.</summary>
    public void Send(int peer, ReadOnlySpan<byte> data, Delivery delivery) => _transport.Send(peer, data, delivery);

    /// <summary>Отключает узел с необязательной причиной.</summary>
    public void Kick(int peer, ReadOnlySpan<byte> reason = default) => _transport.Disconnect(peer, reason);

    /// <summary>Пинг узла по транспорту.</summary>
    public int RoundTripMs(int peer) => _transport.RoundTripMs(peer);

    /// <summary>Лимитер узла; null, если пейсинг выключен.</summary>
    public RateLimiter LimiterOf(int peer) => _limits?.Of(peer);

    /// <summary>Сообщает о некорректном пакете от узла; учитывается лимитером.</summary>
    public void ReportMalformed(int peer)
    {
        if (_limits == null)
        {
            return;
        }
        // A malformed report can itself end in a drop count or a kick through Judge.
        Judge(peer, _limits.ReportMalformed(peer, NowMs));
    }
    void IServerEvents.OnConnectRequest(IConnectRequest request)
    {
        var remote = request.Remote;
        // Checks run in order: full server, maintenance, then per-source throttle. A request
        // refused at any of these reaches only OnRefused, never OnConnect, and a full server
        // rejects with no data.
        if (_transport.ConnectedCount >= _s.MaxPeers)
        {
            request.Reject();
            _handler.OnRefused(remote, RefusalStage.Full);
            return;
        }
        if (Maintenance)
        {
            request.Reject(_maintenanceData);
            _handler.OnRefused(remote, RefusalStage.Maintenance);
            return;
        }
        var source = SourcePrefix.Of(remote);
        bool loopback = System.Net.IPAddress.IsLoopback(remote.Address);
        // Loopback skips the throttle only when LoopbackExempt is set. A token is spent here even
        // if the key check later rejects the request.
        if (_guard != null && (!loopback || !_s.LoopbackExempt) && !_guard.Admit(source, NowMs))
        {
            request.Reject(_throttledData);
            _handler.OnRefused(remote, RefusalStage.Throttled);
            return;
        }
        string key = null;
        byte[] payload = Array.Empty<byte>();
        // Unreadable connect data leaves key null and payload empty; Check still runs and its
        // verdict applies.
        if (ConnectData.TryRead(request.Data, out string readKey, out ReadOnlySpan<byte> readPayload))
        {
            key = readKey;
            // The payload is copied so the attempt object can keep it.
            payload = readPayload.ToArray();
        }
        var verdict = VersionedKey.Check(_s.Key, key, _s.Protocol, _s.MaxBuildLength, out int wireProtocol, out string build);
        var attempt = new ConnectAttempt(request, source, loopback, verdict, wireProtocol, build, payload);
        _handler.OnConnect(attempt);
        // The handler may accept, reject or defer. Only when it did none of these does the default
        // apply: Accept accepts, Mismatch rejects with the version data, and any other verdict
        // rejects with no data.
        if (attempt.Decided || attempt.Deferred)
        {
            return;
        }
        switch (verdict)
        {
            case VersionedKey.Verdict.Accept:
                attempt.Accept();
                break;
            case VersionedKey.Verdict.Mismatch:
                attempt.Reject(_mismatchData);
                break;
            default:
                attempt.Reject();
                break;
        }
    }

    void IServerEvents.OnConnected(int peer)
    {
        if (peer >= _connected.Length)
        {
            // Growth is at least double. Starting from 64 slots, peer 64 gives 128 and peer 200
            // gives 201.
            Array.Resize(ref _connected, Math.Max(peer + 1, _connected.Length * 2));
        }
        _connected[peer] = true;
        // The peer's limiter is reset before the handler hears of the join.
        _limits?.Reset(peer);
        _handler.OnJoin(peer);
    }

    void IServerEvents.OnDisconnected(int peer, DisconnectInfo info)
    {
        if (peer < _connected.Length)
        {
            _connected[peer] = false;
        }
        _handler.OnLeave(peer, info);
    }

    void IServerEvents.OnReceive(int peer, ReadOnlySpan<byte> data)
    {
        long now = NowMs;
        if (_limits != null)
        {
            var limiter = _limits.Of(peer);
            // Packets from a peer its limiter already kicked are dropped without adding to
            // RateDropped.
            if (limiter != null && limiter.Kicked)
            {
                return;
            }
            // The handler sees only admitted packets, stamped with the same now used for
            // admission.
            if (!Judge(peer, _limits.Admit(peer, data, now)))
            {
                return;
            }
        }
        _handler.OnPacket(peer, data, now);
    }

    void IServerEvents.OnUnconnected(System.Net.IPEndPoint from, ReadOnlySpan<byte> data)
    {
        // Hello probes take priority: a matching query is answered with HelloAnswer or ignored,
        // and never reaches Health.
        var probe = _s.Hello;
        if (probe != null && probe.IsQuery(data))
        {
            var answer = HelloAnswer;
            if (answer != null)
            {
                _transport.SendUnconnected(from, answer);
            }
            return;
        }
        // With no Health setting, or a null answer, nothing is sent.
        var health = _s.Health?.Answer(from, data, _handler.Healthy);
        if (health != null)
        {
            _transport.SendUnconnected(from, health);
        }
    }

    /// <summary>
    /// Any admission other than Pass counts in RateDropped. Kick also counts in RateKicks, tells
    /// the handler with the peer's limiter, then disconnects with the rate-kick reason. Both
    /// callers reach this only when _limits is set.
    /// </summary>
    private bool Judge(int peer, Admission a)
    {
        if (a == Admission.Pass)
        {
            return true;
        }
        RateDropped++;
        if (a == Admission.Kick)
        {
            RateKicks++;
            _handler.OnRateKick(peer, _limits.Of(peer));
            Kick(peer, _rateKickData);
        }
        return false;
    }
    public void Dispose() => _transport.Dispose();
}
