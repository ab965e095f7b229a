using Calrivan.ClientCore;
using Calrivan.Protocol;
using Obririx.Net;

namespace GameServer.Tests;

public class StandInTests
{
    [Fact]
    public void APilotIsWelcomedMovesAndIsSeenByASecondUntilItLeaves()
    {
        // A fresh server for each test; the empty roster asserted below depends on nothing having
        // been created on it yet.
        using var server = new Server();
        using var a = new Pilot(server.Zone);
        a.Connect(server.Port, ConnectKey.For(Server.Key));
        // Character requests go out only after the session reports Connected; Until polls only the
        // pilot passed to it.
        Pilot.Until(() => a.Session.State == SessionState.Connected, a);
        Assert.Empty(a.Character(CharacterOp.List).Characters);
        var ada = Assert.Single(a.Character(CharacterOp.Create, name: "Ada").Characters);
        Assert.Equal("Ada", ada.Look.Name);
        // An empty Code is the success reply to Play, after which the client must be welcomed and
        // predicting before the move is tested.
        Assert.Equal("", a.Character(CharacterOp.Play, ada.Id).Code);
        Pilot.Until(() => a.Client.HasPrediction, a);
        Assert.False(a.Client.ZoneMismatch);

        // Held east: the own row in the snapshots moves, and the echoes agree with the prediction.
        int x0 = a.Client.Predicted.X;
        a.Control = new ControlFrame { Vx = 100 };
        // The own row must have moved more than 1000 beyond the starting prediction, so several
        // server echoes have already been reconciled.
        Pilot.Until(() => a.Client.TryLatest(a.Client.Self, out var own, out _) && own.X > x0 + 1000, a);
        Assert.True(a.Client.Stats.Reconciles > 0);
        Assert.Equal(0, a.Client.Stats.Mispredictions);

        using var b = new Pilot(server.Zone);
        b.Connect(server.Port, ConnectKey.For(Server.Key));
        // The first pilot is polled as well, so its client keeps updating while the second one
        // connects.
        Pilot.Until(() => b.Session.State == SessionState.Connected, a, b);
        Assert.Equal("Ada", Assert.Single(b.Character(CharacterOp.List).Characters).Look.Name);
        // The roster is shared, so Ada stays at index 0 and the new Bo comes back at index 1.
        var bo = b.Character(CharacterOp.Create, name: "Bo").Characters[1];
        b.Character(CharacterOp.Play, bo.Id);
        uint self = a.Client.Self;
        // The first pilot's entity id is kept, because the second pilot looks it up again after
        // the first disconnects.
        Pilot.Until(() => b.Client.TryLatest(self, out _, out _), a, b);
        Assert.NotEqual(self, b.Client.Self);

        // Once it leaves, its row goes from the second one's snapshots (held a moment, then dropped).
        a.Session.Disconnect();
        Pilot.Until(() => !b.Client.TryLatest(self, out _, out _), b);
    }

    [Fact]
    public void AnotherProtocolIsRefusedWithTheServersBuild()
    {
        using var server = new Server();
        using var p = new Pilot(server.Zone);
        p.Connect(server.Port, ConnectKey.For(Server.Key, BuildInfo.Protocol - 1, "old"));
        Pilot.Until(() => p.Session.State == SessionState.Ended, p);
        var end = p.Session.End!.Value;
        Assert.Equal(EndReason.Rejected, end.Reason);
        // The server reports its own protocol and commit, not the values the pilot sent.
        Assert.Equal(BuildInfo.Protocol, end.ServerProtocol);
        Assert.Equal(BuildInfo.Commit, end.ServerBuild);
    }
}
