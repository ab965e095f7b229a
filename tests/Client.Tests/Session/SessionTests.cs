/*
 * Exercises the client's connection side, partly in memory and partly against a real ServerHost on
 * loopback. It covers launch values parsed into a server endpoint, key-file proofs built first
 * from an invite and then from the key file, a LiteNetLib transport connecting with a proof and
 * reading a refusal, and the roster reply driving the auto pick. The recording Handler captures
 * each connect's proof and can reject with given bytes. Connect pumps host and transport together
 * until the connect settles.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Text;
using Calrivan.Client.Net;
using Calrivan.Protocol;
using Obririx.Net;
using Obririx.Net.LiteNetLib;

namespace Client.Tests.Session;

public sealed class SessionTests
{
    /// <summary>
    /// KeyFileLogin.Print is set on the type, so each test instance replaces its output with a
    /// no-op before the test runs.
    /// </summary>
    public SessionTests() => KeyFileLogin.Print = _ => { };

    [Fact]
    public void The_endpoint_reads_the_launch_values_and_defaults_to_this_machine()
    {
        var given = ServerEndpoint.Parse(new Dictionary<string, string>
        {
            ["server"] = "play.example:7001", ["world"] = "3", ["invite"] = " 12-ABCDE-FGHJK-MNPQR-STVWX ",
            ["key"] = "k", ["keyfile"] = "/keys/a.key",
        });
        // The invite's surrounding spaces are trimmed, and the host and port come from splitting
        // the server value.
        Assert.Equal(new ServerEndpoint("play.example", 7001, 3, "12-ABCDE-FGHJK-MNPQR-STVWX", "k", "/keys/a.key"), given);

        // A bad port or world keeps its default; a blank invite is none.
        Assert.Equal(new ServerEndpoint("play.example", ServerEndpoint.DefaultPort),
            ServerEndpoint.Parse(new Dictionary<string, string> { ["server"] = "play.example:x", ["world"] = "w", ["invite"] = " " }));
        // With no values at all, the default host and port apply and the optional parts keep their
        // record defaults.
        Assert.Equal(new ServerEndpoint(ServerEndpoint.DefaultHost, ServerEndpoint.DefaultPort),
            ServerEndpoint.Parse(new Dictionary<string, string>()));
    }

    [Fact]
    public void An_invite_writes_the_key_file_and_the_next_login_proves_that_key_as_the_server_reads_it()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "login.key");
        var login = new KeyFileLogin();

        // The first proof redeems the invite: its leading 12 becomes the key id and the world
        // comes from the endpoint. The key file at path is written here, which the later login and
        // KeyIdOnFile read back.
        var redeem = login.Proof(new ServerEndpoint("h", 1, WorldId: 7, Invite: "12-abcde-fghjk-mnpqr-stvwx", KeyFile: path));
        Assert.True(login.Active);
        Assert.Equal((LoginKind.Redeem, 12UL, 7), Head(redeem));
        // A redemption is signed with the invite's secret and carries the new key before its hash.
        Assert.Equal(KeyCrypto.Mac(Encoding.ASCII.GetBytes("ABCDEFGHJKMNPQRSTVWX"), redeem[..^KeyCrypto.MacBytes]), redeem[^KeyCrypto.MacBytes..]);
        // The new key is the KeyBytes just before the trailing MAC; it is sliced out to check the
        // next login's signature.
        var newKey = redeem[^(KeyCrypto.KeyBytes + KeyCrypto.MacBytes)..^KeyCrypto.MacBytes];

        // Without an invite the login reads the key file, so the proof is a plain login for key 12
        // signed with the stored key; the endpoint's world is 1 here.
        var proof = login.Proof(new ServerEndpoint("h", 1, KeyFile: path));
        Assert.Equal((LoginKind.Login, 12UL, 1), Head(proof));
        Assert.Equal(KeyCrypto.Mac(newKey, proof[..^KeyCrypto.MacBytes]), proof[^KeyCrypto.MacBytes..]);
        Assert.Equal(12UL, KeyFileLogin.KeyIdOnFile(new ServerEndpoint("h", 1, KeyFile: path)));
    }

    /// <summary>A proof's kind, key id and world, little-endian from byte 0.</summary>
    private static (LoginKind, ulong, int) Head(byte[] proof)
        => ((LoginKind)proof[0], BinaryPrimitives.ReadUInt64LittleEndian(proof.AsSpan(1)), BinaryPrimitives.ReadInt32LittleEndian(proof.AsSpan(9)));

    /// <summary>
    /// Records every connect's proof and, once Refuse is set, rejects each later attempt with those
    /// bytes; otherwise the attempt is left undecided.
    /// </summary>
    private sealed class Handler : IServerHandler
    {
        public readonly List<byte[]> Proofs = new();
        public byte[]? Refuse;
        public void OnRefused(IPEndPoint remote, RefusalStage stage) { }
        public void OnConnect(ConnectAttempt attempt)
        {
            Proofs.Add(attempt.Proof);
            if (Refuse is { } data) attempt.Reject(data);
        }
        public void OnJoin(int peer) { }
        public void OnLeave(int peer, DisconnectInfo info) { }
        public void OnPacket(int peer, ReadOnlySpan<byte> data, long nowMs) { }
        public void OnRateKick(int peer, RateLimiter? limiter) { }
        public bool Healthy => true;
    }

    /// <summary>
    /// Both sides are polled on this one thread, since nothing else pumps them, until the transport
    /// reports success or failure or five seconds pass; null means neither came.
    /// </summary>
    private static bool? Connect(ServerHost host, LiteNetTransport transport, byte[] proof)
    {
        bool? connected = null;
        // ConnectKey.For builds the client's versioned form of key k, which the host checks
        // against its own Key and Protocol.
        transport.Connect(ServerEndpoint.DefaultHost, host.Port, ConnectKey.For("k"), proof);
        var clock = Stopwatch.StartNew();
        while (connected is null && clock.ElapsedMilliseconds < 5000)
        {
            host.Poll();
            transport.Poll(_ => { }, c => connected = c);
            Thread.Sleep(1);
        }
        return connected;
    }

    [Fact]
    public void The_transport_connects_with_the_versioned_key_and_reads_a_refusals_reason_and_update_offer()
    {
        var handler = new Handler();
        using var host = new ServerHost(new LiteNetServerTransport(new() { Bind = IPAddress.Loopback }), handler,
            new ServerHostSettings { Key = "k", Protocol = BuildInfo.Protocol, Build = "b1" });
        // Port 0 lets the host take a free port, which Connect reads back through host.Port.
        host.Start(0);

        using var admitted = new LiteNetTransport();
        // The proof bytes must reach OnConnect unchanged.
        Assert.True(Connect(host, admitted, [1, 2, 3]));
        Assert.Equal(new byte[] { 1, 2, 3 }, handler.Proofs[0]);

        var offer = new UpdateOffer("b2", "http://updates.example/b2");
        // From here on every connect is rejected with the offer's bytes; the refused transport
        // must decode them into its Update and its Refusal text.
        handler.Refuse = offer.Data();
        using var refused = new LiteNetTransport();
        Assert.False(Connect(host, refused, []));
        Assert.Equal(offer, refused.Update);
        Assert.Equal(offer.Describe(), refused.Refusal);
    }

    [Fact]
    public void The_roster_reply_reaches_the_login_and_the_auto_pick_plays_the_first_character_or_creates_one()
    {
        var login = new KeyFileLogin { AutoPick = true };
        var heard = new List<CharacterReplyPacket>();
        login.Replied += heard.Add;
        var sent = new List<byte[]>();
        var reply = new CharacterReplyPacket
        {
            Seq = 1, Op = CharacterOp.List, Code = "",
            Characters = [new() { Id = 77, Look = Looks.Neutral with { Name = "Ann" } }, new() { Id = 78, Look = Looks.Neutral with { Name = "Bo" } }],
        };
        var bytes = new byte[CharacterReplyPacket.MaxSize];
        // Reply reads the packet, raises Replied, and with AutoPick sends its request through the
        // given sender; the look argument is what a created character would wear.
        login.Reply(bytes.AsSpan(0, reply.Write(bytes)), default, sent.Add);

        Assert.Equal("Ann", Assert.Single(heard).Characters[0].Look.Name);
        Assert.Equal(17, bytes[0]);
        var play = Request(Assert.Single(sent));
        // With characters listed, the first one is played.
        Assert.Equal((CharacterOp.Play, 77UL), (play.Op, play.CharacterId));

        // With nothing kept, the listed roster creates a character in the own look, named for it.
        sent.Clear();
        reply.Characters = [];
        login.Reply(bytes.AsSpan(0, reply.Write(bytes)), Looks.Neutral, sent.Add);
        var create = Request(Assert.Single(sent));
        Assert.Equal((CharacterOp.Create, "Wanderer"), (create.Op, create.Look.Name));
    }

    /// <summary>
    /// Skips the leading type byte and reads the rest as a character request.
    /// </summary>
    private static CharacterRequestPacket Request(byte[] sent)
    {
        var reader = new WireReader(sent.AsSpan(1));
        return CharacterRequestPacket.Read(ref reader);
    }
}
