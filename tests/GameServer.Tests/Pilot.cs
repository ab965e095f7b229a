using System.Diagnostics;
using Calrivan.ClientCore;
using Calrivan.GameServer;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using Obririx.Net;
using Obririx.Net.LiteNetLib;

namespace GameServer.Tests;

/// <summary>The stand-in on a free port of 127.0.0.1, run on its own thread.</summary>
sealed class Server : IDisposable
{
    public const string Key = "pilot";
    public readonly ZoneData Zone = ZoneFile.Load(ZoneFile.Find("", AppContext.BaseDirectory)!).Zone;
    public readonly int Port;
    readonly StandInServer _server;
    readonly CancellationTokenSource _stop = new();
    readonly Task _run;

    public Server()
    {
        _server = new StandInServer(Key, Zone);
        Port = _server.Start(0);
        _run = Task.Run(() => _server.Run(_stop.Token));
    }

    public void Dispose()
    {
        _stop.Cancel();
        _run.Wait();
        _server.Dispose();
    }
}

/// <summary>A GameClient on a ClientSession over the LiteNetLib client transport, joined as the
/// client's LiteNetTransport and NetSimHost join them: roster replies (17) to the login side, the
/// rest to the client, which runs once welcomed.</summary>
sealed class Pilot : IClientEvents, IDisposable
{
    readonly Stopwatch _clock = Stopwatch.StartNew();
    long _now;
    ushort _seq;
    public readonly ClientSession Session = new(new LiteNetClientTransport(new() { DisconnectTimeoutMs = 15_000 }));
    public readonly GameClient Client;
    public CharacterReplyPacket? Reply;
    public ControlFrame Control;

    public Pilot(ZoneData zone) => Client = new GameClient(new ClientConfig { Zone = zone },
        d => Session.Send(d, Delivery.Sequenced), d => Session.Send(d, Delivery.Reliable));

    public void Connect(int port, string connectKey) => Session.ConnectWithKey("127.0.0.1", port, connectKey);

    /// <summary>Sends a character request as the login does and waits for its reply.</summary>
    public CharacterReplyPacket Character(CharacterOp op, ulong id = 0, string name = "")
    {
        Reply = null;
        var q = new CharacterRequestPacket { Seq = ++_seq, Op = op, CharacterId = id, Look = new Appearance(0, 0, 0, 0, 0, name) };
        var b = new byte[CharacterRequestPacket.MaxSize];
        Session.Send(b.AsSpan(0, q.Write(b)), Delivery.Reliable);
        Until(() => Reply != null, this);
        Assert.Equal(q.Seq, Reply!.Value.Seq);
        return Reply.Value;
    }

    /// <summary>Polls the pilots, about a frame each 5 ms, until <paramref name="done"/>; fails after 10 s.</summary>
    public static void Until(Func<bool> done, params Pilot[] pilots)
    {
        var waited = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(waited.ElapsedMilliseconds < 10_000, "timed out");
            foreach (var p in pilots)
            {
                p._now = p._clock.ElapsedMilliseconds;
                p.Session.Poll(p);
                if (p.Client.Welcomed) p.Client.Update(p._now, in p.Control);
            }
            Thread.Sleep(5);
        }
    }

    void IClientEvents.OnConnected() { }
    void IClientEvents.OnDisconnected(DisconnectInfo info) { }
    void IClientEvents.OnReceive(ReadOnlySpan<byte> data)
    {
        if (data.Length > 0 && data[0] == (byte)PacketType.CharacterReply)
        {
            var r = new WireReader(data[1..]);
            Reply = CharacterReplyPacket.Read(ref r);
        }
        else Client.Receive(data, _now);
    }

    public void Dispose() => Session.Dispose();
}
