/*
 * Runs a ServerHost on a loopback LiteNetLib transport and checks it against a real ClientSession.
 * It covers admission by key and protocol, packets in both directions, and refusal that names the
 * server's build. It also covers answers to unconnected hello and health probes and kicking a peer
 * over its rate. The constructor builds a new host for each test, with key "k", protocol 7 and
 * build "b1". Handler records joins, packets and the rate-kicked peer, and Sink records what the
 * client receives. Pump polls both sides until a condition holds.
 */
using System.Diagnostics;
using System.Net;
using LiteNetLib;
using Obririx.Net;
using Obririx.Net.LiteNetLib;

namespace Obririx.Net.Tests;

public sealed class ServerHostTests : IDisposable
{
    private sealed class Handler : IServerHandler
    {
        public readonly List<int> Joined = new();
        public readonly List<byte[]> Packets = new();
        /// <summary>
        /// -1 marks that no rate kick has been reported yet.
        /// </summary>
        public int RateKicked = -1;
        public void OnRefused(IPEndPoint remote, RefusalStage stage) { }
        public void OnConnect(ConnectAttempt attempt) { }
        public void OnJoin(int peer) => Joined.Add(peer);
        public void OnLeave(int peer, DisconnectInfo info) { }
        public void OnPacket(int peer, ReadOnlySpan<byte> data, long nowMs) => Packets.Add(data.ToArray());
        public void OnRateKick(int peer, RateLimiter? limiter) => RateKicked = peer;
        /// <summary>
        /// Always reporting healthy makes the host answer a health ping with the healthy reply.
        /// </summary>
        public bool Healthy => true;
    }

    private sealed class Sink : IClientEvents
    {
        public readonly List<byte[]> Received = new();
        public void OnConnected() { }
        public void OnDisconnected(DisconnectInfo info) { }
        public void OnReceive(ReadOnlySpan<byte> data) => Received.Add(data.ToArray());
    }

    private static readonly HelloProbe Probe = new("HI?"u8, 8, "HI!"u8);
    private static readonly HealthPing Health = new("ping"u8, "good"u8, "sick"u8);
    private readonly Handler _handler = new();
    private readonly Sink _sink = new();
    private readonly ServerHost _host;
    private readonly ClientSession _session = new(new LiteNetClientTransport(new() { DisconnectTimeoutMs = 15_000 }));

    public ServerHostTests()
    {
        // The rate limits are keyed by the numbers the tests put in a packet's first byte: 1 is
        // held to PacketLimit(1, 2) and 2 gets PacketLimit(50, 50). A peer is kicked after 2
        // drops.
        _host = new ServerHost(new LiteNetServerTransport(new() { Bind = IPAddress.Loopback }), _handler, new ServerHostSettings
        {
            Key = "k", Protocol = 7, Build = "b1", Hello = Probe, Health = Health,
            RatePolicy = new RatePolicy { KickAfterDrops = 2 }.Limit(1, new PacketLimit(1, 2)).Limit(2, new PacketLimit(50, 50)),
        });
        // The payload 5 is read back as the last byte of the hello answer in the probe test.
        _host.HelloAnswer = Probe.Answer([5]);
        // Port 0 lets the transport choose a free port, which the tests then read from _host.Port.
        _host.Start(0);
    }

    public void Dispose()
    {
        _session.Dispose();
        _host.Dispose();
    }

    /// <summary>
    /// Fails after 5 s; more lets a test also poll a third party, such as the raw prober.
    /// </summary>
    private void Pump(Func<bool> done, Action? more = null)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
            _host.Poll();
            _session.Poll(_sink);
            more?.Invoke();
            Thread.Sleep(1);
        }
    }

    [Fact]
    public void AdmitsTheVersionedKeyAndCarriesPacketsBothWays()
    {
        _session.Connect("127.0.0.1", _host.Port, "k", 7, "c1");
        // Waits for both sides: the client reaching Connected and the handler's OnJoin.
        Pump(() => _session.State == SessionState.Connected && _handler.Joined.Count == 1);
        // A first byte of 2 falls under the loose limit, so this packet is delivered.
        _session.Send([2, 42], Delivery.Reliable);
        Pump(() => _handler.Packets.Count == 1);
        _host.Send(_handler.Joined[0], [3, 43], Delivery.ReliableOrdered);
        Pump(() => _sink.Received.Count == 1);
        Assert.Equal(new byte[] { 2, 42 }, _handler.Packets[0]);
        Assert.Equal(new byte[] { 3, 43 }, _sink.Received[0]);
    }

    [Fact]
    public void RefusesAnotherProtocolNamingTheServersBuild()
    {
        // Protocol 8 differs from the host's 7.
        _session.Connect("127.0.0.1", _host.Port, "k", 8, "c1");
        Pump(() => _session.State == SessionState.Ended);
        var end = _session.End!.Value;
        Assert.Equal((EndReason.Rejected, 7, "b1"), (end.Reason, end.ServerProtocol, end.ServerBuild));
        // A refused client never reaches OnJoin.
        Assert.Empty(_handler.Joined);
    }

    [Fact]
    public void AnswersTheHelloAndHealthProbes()
    {
        var answers = new List<byte[]>();
        var listener = new EventBasedNetListener();
        listener.NetworkReceiveUnconnectedEvent += (_, reader, _) => answers.Add(reader.GetRemainingBytes());
        // A bare NetManager sends unconnected messages, so the probes reach the host outside any
        // session.
        var prober = new NetManager(listener) { UnconnectedMessagesEnabled = true };
        prober.Start();
        try
        {
            var server = new IPEndPoint(IPAddress.Loopback, _host.Port);
            prober.SendUnconnectedMessage(Probe.Query(), server);
            prober.SendUnconnectedMessage(Health.Ping.ToArray(), server);
            // The prober's PollEvents runs inside Pump so its receive handler fires.
            Pump(() => answers.Count == 2, prober.PollEvents);
        }
        finally { prober.Stop(); }
        // Exactly one of the two answers must parse as a hello answer; the other is the health
        // reply.
        var hello = answers.Single(a => Probe.TryReadAnswer(a, 1, out _));
        Assert.Equal(5, hello[^1]);
        Assert.Contains(answers, a => Health.Read(a) == HealthAnswer.Healthy);
    }

    [Fact]
    public void KicksAPeerPastItsRate()
    {
        _session.Connect("127.0.0.1", _host.Port, "k", 7, "c1");
        Pump(() => _session.State == SessionState.Connected);
        // Eight packets with first byte 1, sent back to back under the tight limit.
        for (int i = 0; i < 8; i++) _session.Send([1, (byte)i], Delivery.ReliableOrdered);
        Pump(() => _session.State == SessionState.Ended);
        var end = _session.End!.Value;
        Assert.Equal((EndReason.Kicked, "rate"), (end.Reason, end.Code));
        // Only two of the eight reach the handler before the session ends with code "rate", and
        // the kicked peer is the one that joined.
        Assert.Equal(2, _handler.Packets.Count);
        Assert.Equal(_handler.Joined[0], _handler.RateKicked);
    }
}
