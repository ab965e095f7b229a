using System.Buffers.Binary;
using Obririx.Net;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace ClientCore.Tests;

/// <summary>A GameClient as NetSimHost builds it (a config and the two send callbacks), fed
/// server packets; what it sends is kept.</summary>
sealed class Sim
{
    public const uint Self = 7;
    public const int X = 1_024_000, Y = 1_024_000;
    public readonly List<byte[]> Sent = [], Reliable = [];
    public readonly GameClient Client;

    public Sim() => Client = new GameClient(new ClientConfig { Zone = ZoneData.Empty },
        d => Sent.Add(d.ToArray()), d => Reliable.Add(d.ToArray()));

    public void Feed<T>(T p, long nowMs = 0) where T : struct, Calrivan.Protocol.IPacket<T>
    {
        var b = new byte[T.MaxBytes];
        Client.Receive(b.AsSpan(0, p.Write(b)), nowMs);
    }

    public void Welcome(byte epoch = 0) => Feed(new WelcomePacket
    {
        EntityIndex = Self, EntityGeneration = 1, TickHz = 50, SnapshotHz = 20,
        PerfectGuardMs = 200, GuardCooldownMs = 800, Epoch = epoch, Build = "",
    });

    /// <summary>A full snapshot holding the own row, with the own-state tail.</summary>
    public void Snapshot(ushort seq, uint tick, long nowMs, OwnState own, ushort ack = 0, byte epoch = 0)
    {
        EntityState[] rows = [new() { Id = Self, Kind = 1, Gen = 1, Qx = Quant.Q(own.X), Qy = Quant.Q(own.Y), Hp = 100 }];
        var tail = new byte[OwnState.Size];
        own.Write(tail);
        var packet = new byte[1200];
        var header = new SnapshotHeader { Tick = tick, Seq = seq, BaseSeq = SnapshotHeader.FullSend, AckInput = ack, Epoch = epoch };
        var stats = new SnapshotBuilder().Build(default, rows, default, header, 1100, packet, new EntityState[8], out _, tail);
        Client.Receive(packet.AsSpan(0, stats.Bytes), nowMs);
    }

    public static OwnState Own(int x = X, int y = Y, ushort ack = 0, bool acked = false) =>
        new() { X = x, Y = y, Stamina = 100, NewestInputSeq = ack, Flags = acked ? OwnState.FlagAcked : (byte)0 };

    /// <summary>Welcomed, with the first snapshot in: the clock is ready and the own body predicted.</summary>
    public static Sim InWorld()
    {
        var s = new Sim();
        s.Welcome();
        s.Snapshot(1, 100, 1000, Own());
        return s;
    }

    /// <summary>Runs frames until <paramref name="toMs"/>, 20 ms apart, with <paramref name="control"/>.</summary>
    public long Run(long fromMs, long toMs, ControlFrame control = default)
    {
        for (long t = fromMs; t <= toMs; t += 20) Client.Update(t, in control);
        return toMs;
    }

    /// <summary>The entries of the last input packet sent.</summary>
    public InputEntry[] LastInputs() => Entries(Sent[^1]);

    /// <summary>Every entry of every input packet sent.</summary>
    public IEnumerable<InputEntry> Inputs() => Sent.SelectMany(Entries);

    public static InputEntry[] Entries(byte[] packet)
    {
        var r = new WireReader(packet.AsSpan(1));
        var entries = new InputEntry[InputPacket.MaxEntries];
        return entries[..InputPacket.Read(ref r, out _, entries)];
    }

    /// <summary>The type of the last reliable packet, once its intent header is seen to carry
    /// <paramref name="seq"/>, the seq the send returned.</summary>
    public PacketType LastIntentOf(ushort seq)
    {
        Assert.NotEqual(0, seq);
        Assert.Equal(seq, BinaryPrimitives.ReadUInt16LittleEndian(Reliable[^1].AsSpan(1)));
        return (PacketType)Reliable[^1][0];
    }
}
