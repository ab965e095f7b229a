using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace ClientCore.Tests;

public class SessionTests
{
    [Fact]
    public void WelcomeMakesItWelcomed()
    {
        var s = new Sim();
        Assert.Equal(0, s.Client.SendItemIntent(ItemOp.Move, 0, 1));
        s.Welcome();
        Assert.True(s.Client.Welcomed);
        Assert.Equal(Sim.Self, s.Client.Self);
    }

    [Fact]
    public void SnapshotGivesOwnPositionAndReadiesTheClock()
    {
        var s = new Sim();
        s.Welcome();
        Assert.False(s.Client.ClockReady);
        s.Snapshot(1, 100, 1000, Sim.Own(Sim.X + 3000));
        Assert.True(s.Client.ClockReady);
        Assert.True(s.Client.HasPrediction);
        Assert.Equal(Sim.X + 3000, s.Client.Predicted.X);
        Assert.True(s.Client.TryLatest(Sim.Self, out var row, out _));
        Assert.InRange(row.X, Sim.X + 2950, Sim.X + 3050);
    }

    [Fact]
    public void HeldInputIsResentUntilAckedAndACorrectionIsReplayed()
    {
        var s = Sim.InWorld();
        var walk = new ControlFrame { Vx = 100 };
        long now = s.Run(1000, 1100, walk);
        var first = s.LastInputs();
        int sent = s.Sent.Count;
        now = s.Run(now + 20, now + 100, walk);
        var again = s.LastInputs();
        Assert.Contains(Sim.Entries(s.Sent[sent]), e => e.Seq == first[^1].Seq);    // nothing acked: sent again
        Assert.True(again[^1].Seq > first[^1].Seq);
        Assert.Equal(100, again[^1].Vx);
        Assert.True(s.Client.Predicted.X > Sim.X);

        // The server acks the second tick and puts the body 2 m back: the rest is replayed from there.
        ushort ack = (ushort)(first[0].Seq + 1);
        s.Snapshot(2, 110, now, Sim.Own(Sim.X - 2000, ack: ack, acked: true), ack);
        Assert.Equal(1, s.Client.Stats.Mispredictions);
        Assert.InRange(s.Client.Predicted.X, Sim.X - 2000 + 1, Sim.X - 1);
        s.Run(now + 20, now + 100, walk);
        Assert.True(s.LastInputs()[0].Seq > ack);
    }

    [Fact]
    public void AnUndecodablePacketIsCountedAndAStaleEpochDropped()
    {
        var s = new Sim();
        s.Welcome(epoch: 3);
        s.Client.Receive([(byte)PacketType.Items, 0, 1], 0);
        Assert.Equal(1, s.Client.Stats.DecodeErrors);
        s.Snapshot(1, 100, 1000, Sim.Own(), epoch: 2);
        Assert.Equal(1, s.Client.Stats.OtherWorldSnapshots);
        Assert.False(s.Client.ClockReady);
    }
}
