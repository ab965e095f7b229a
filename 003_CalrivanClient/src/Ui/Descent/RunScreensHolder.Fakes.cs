/*
 * Stages the descent run screens without a server by building protocol packets (run state,
 * objective, camp, stairs vote, modifier effect, end view) and storing them in the part's fake
 * slots. FakeCampActions records each camp request in Sent and passes it to Apply, which changes
 * the staged run and camp and writes them back. Camp requests only have an effect after both
 * FakeRun and FakeCamp have been staged. FakeStairs and FakeFx place their points around the
 * client's predicted position when one exists, and otherwise around a fixed point.
 */
using System;
using System.Globalization;
using Godot;
using Calrivan.ClientCore;
using Calrivan.Client.Ui.Descent.Model;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Descent;

/// <summary>The <c>_ui</c> test surface: stage a run, an objective, a camp, a stairs vote, a
/// modifier effect or an end screen. The requests sent here append to
/// <see cref="RunScreensPart.Sent"/> like any other screen.</summary>
public partial class RunScreensHolder : Control
{
    /// <summary>
    /// The parameterless constructor leaves this null. _Process checks for null, but the other
    /// members read it directly.
    /// </summary>
    private readonly RunScreensPart _part;

    public const uint FakeAlly = 9001u;
    public const uint FakeIdle = 9002u;
    /// <summary>
    /// The staged current tick. FakeStairs sets the rise and pull ticks relative to it and passes
    /// it to the part as FakeNowTick.
    /// </summary>
    private const long FakeTick = 100000L;
    private const int FakePullSeconds = 12;
    /// <summary>
    /// Distance from the centre to both fake stairs along y. FakeFx also uses it as the effect's
    /// reach.
    /// </summary>
    private const int FakeStairSouthMm = 3000;
    private const int FakeStairApartMm = 2800;
    public const int FakeFxOffsetMm = 2000;

    public RunScreensHolder() : this(null) { }

    public RunScreensHolder(RunScreensPart part)
    {
        _part = part;
        // Ignore lets mouse events pass through this control to the screens and controls under it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Advances the part once per frame, and does nothing when there is no part.
    /// </summary>
    public override void _Process(double delta) => _part?.Tick(delta);

    public string StateText() => _part.StateText();

    /// <summary>
    /// Joins the recorded requests with semicolons, for example "buy 0 255;reroll".
    /// </summary>
    public string SentText() => string.Join(";", _part.Sent);

    // --- fakes -------------------------------------------------------------------------------

    public void FakeRun(int depth, int embers, int held, int life, int wisps)
    {
        var packet = new RunStatePacket
        {
            Act = 1, Depth = (byte)depth, LastDepth = 5, Sparks = 2, SecondWinds = 1,
            Life = (RunLife)(byte)life, Embers = (uint)embers,
        };
        // Fills at most six modifier slots with the first catalog modifiers, so held=8 fills slots
        // 0 to 5.
        for (int k = 0; k < Math.Min(held, 6); k++)
            packet.Modifiers[k] = ContentId.Hash(RunCatalog.Modifiers[k]);
        // Adds at most four wisps with ids 9000 upward, and WispCount counts them.
        for (int k = 0; k < Math.Min(wisps, 4); k++)
            packet.Wisps[packet.WispCount++] = (uint)(9000 + k);
        _part.FakeRun = packet;
    }

    public void FakeObjective(int kind, int progress, int total, int parS)
    {
        // The par is parS seconds in ticks, and the creep starts 60 seconds after par. For
        // example, parS=90 gives a creep start at 150 seconds' worth of ticks.
        var packet = new ObjectivePacket
        {
            Kind = (ObjectiveKind)(byte)kind, Progress = (byte)progress, Total = (byte)total,
            StartTick = 0, ParTicks = (uint)(parS * Obririx.Sim.Kernel.Phases.TicksPerSecond),
            CreepFromTick = (uint)((parS + 60) * Obririx.Sim.Kernel.Phases.TicksPerSecond), PingCount = 2,
        };
        packet.Pings[0] = new ObjectivePoint(1036000, 1030000);
        packet.Pings[1] = new ObjectivePoint(1004000, 994000);
        _part.FakeObjective = packet;
    }

    public void FakeCamp()
    {
        var packet = new RunCampPacket { Camp = 1, Open = true, Heads = 1, RerollPrice = 10 };
        // The staged offers come from Offer(6), Offer(7) and Offer(8). A reroll replaces them with
        // 9 to 11.
        for (int k = 0; k < 3; k++) packet.Offers[k] = Offer(6 + k);
        packet.Pots[0] = new RunPot(PotBuy.Ration, 50, 0, 0);
        packet.Pots[1] = new RunPot(PotBuy.Aura, 40, 20, 0);
        _part.FakeCamp = packet;
    }

    public void CloseFakeCamp()
    {
        // Only a staged camp is changed, by replacing it with a copy whose Open is false.
        if (_part.FakeCamp is { } camp)
            _part.FakeCamp = camp with { Open = false };
    }

    public void ClearFakes()
    {
        // The camp frame is closed before the fakes are cleared, and only when a fake camp was
        // staged.
        if (_part.FakeCamp.HasValue) _part.Camp?.Frame?.Close();
        _part.FakeRun = null; _part.FakeObjective = null; _part.FakeCamp = null;
        _part.FakeStairs = null;
    }

    // --- fakes (stairs) ----------------------------------------------------------------------

    public string VoteText() => _part.Vote?.StateText() ?? "vote=0";

    public void FakeStairs(int phase, int own, int ally, bool selfLeads)
    {
        // Fallback centre, used when the client has no prediction.
        int x = 1024000, y = 1024000;
        if (_part.Client is { HasPrediction: true } c) { x = c.Predicted.X; y = c.Predicted.Y; }
        uint self = _part.SelfEntity;
        // The flags build up with the phase: 0 is risen and open, 1 adds Voting, 2 adds the
        // pull's countdown (PullTick), 3 adds Chosen. The Chosen index is set only then, with a
        // negative own vote read as stair 0.
        var packet = new RunStairsPacket
        {
            Flags = RunStairsFlags.Risen
                | (phase >= 1 ? RunStairsFlags.Voting : 0)
                | (phase >= 3 ? RunStairsFlags.Chosen : 0),
            Unmodified = 0, Chosen = phase >= 3 ? (sbyte)Math.Max(own, 0) : (sbyte)-1,
            RiseTicks = 80,
            RiseTick = (uint)(FakeTick - (phase == 0 ? 40 : 200)),
            RadiusMm = 1250,
            PullTick = (uint)(phase >= 2 ? FakeTick + Obririx.Sim.Kernel.Phases.TicksPerSecond * FakePullSeconds : 0),
            Leader = selfLeads ? self : FakeAlly,
        };
        // The two stairs sit 2800 mm to either side of the centre and 3000 mm off it on y, for
        // example at (x-2800, y-3000) and (x+2800, y-3000).
        packet.Stairs[0] = new RunStair(x - FakeStairApartMm, y - FakeStairSouthMm, 2,
            ObjectiveKind.Hold, RouteKind.Ruined, 0,
            60, 0);
        packet.Stairs[1] = new RunStair(x + FakeStairApartMm, y - FakeStairSouthMm, 2,
            ObjectiveKind.Clear, RouteKind.Choice, ContentId.Hash("spore_bloom"),
            85, 0);
        // Three voters are added: self, the ally, and an idle peer whose -1 means no vote. Each
        // vote of 0 or more adds one to that stair's Votes. For example, own=1 and ally=1 give
        // stair 1 two votes.
        foreach (var (peer, fakeChoice) in new[]
        {
            (self, own), (FakeAlly, ally), (FakeIdle, -1),
        })
        {
            packet.Voters[packet.VoterCount++] = new RunStairVoter(peer, (sbyte)fakeChoice, true);
            if (fakeChoice >= 0) packet.Stairs[fakeChoice] = packet.Stairs[fakeChoice] with { Votes = (byte)(packet.Stairs[fakeChoice].Votes + 1) };
        }
        // Display names for the two fake peer ids, so the vote screen can label them.
        _part.FakeNames[FakeAlly] = "Rowan";
        _part.FakeNames[FakeIdle] = "Wren";
        _part.FakeNowTick = FakeTick;
        _part.FakeStairs = packet;
    }

    /// <summary>
    /// Shows the end screen directly, with the act fixed at 1 and the last depth at 5.
    /// </summary>
    public void FakeEnd(int outcome, int depth, int earned)
        => _part.ShowEnd(new RunEndView(
            (RunOutcome)(byte)outcome, Act: 1, Depth: depth, LastDepth: 5,
            EmbersEarned: earned));

    public void OpenCamp() => _part.OpenCamp();

    // --- fakes (effects) ---------------------------------------------------------------------

    public void FakeFx(int block, bool own)
    {
        int x = 1024000, y = 1024000;
        if (_part.Client is { HasPrediction: true } c)
        {
            // With own set, the effect is placed 2000 mm to the +x side of the predicted position;
            // otherwise it goes 2000 mm to the -x side.
            x = c.Predicted.X + (own ? FakeFxOffsetMm : -FakeFxOffsetMm);
            y = c.Predicted.Y;
        }
        _part.FakeFx(new ModifierFxPacket
        {
            Entity = 1, Modifier = ContentId.Hash(RunCatalog.Modifiers[4]),
            Block = (ModifierBlock)(byte)block, X = x, Y = y,
            ReachMm = FakeStairSouthMm, DurationTicks = 500,
        }, own);
    }

    /// <summary>Applies a camp request to the fake run and camp: the embers, the sold mark, the
    /// fresh offers and the raised reroll price.</summary>
    internal void Apply(string request)
    {
        // Does nothing unless both a fake camp and a fake run are staged. After a change, both are
        // written back to the part.
        if (_part.FakeCamp is not { } camp || _part.FakeRun is not { } run) return;
        var v = request.Split(' ');
        switch (v[0])
        {
            case "buy":
                int o = int.Parse(v[1], CultureInfo.InvariantCulture);
                int s = int.Parse(v[2], CultureInfo.InvariantCulture);
                var offer = camp.Offers[o];
                if (offer.Sold || run.Embers < offer.Price) return;
                // Slot 255 means the first empty slot, found by scanning for a modifier of 0. For
                // example, with slots 0 and 1 filled, s becomes 2. With all six full, s reaches 6
                // and the buy is dropped.
                if (s == 255) for (s = 0; s < 6 && run.Modifiers[s] != 0; s++) { }
                if (s >= 6) return;
                run.Embers -= offer.Price; run.Modifiers[s] = offer.Modifier;
                camp.Offers[o] = offer with { Sold = true };
                break;
            case "reroll":
                if (run.Embers < camp.RerollPrice) return;
                // Each reroll costs the current price and then raises the price by 10, so the next
                // reroll costs 10, then 20, then 30.
                run.Embers -= camp.RerollPrice; camp.RerollPrice += 10;
                for (int k = 0; k < 3; k++) camp.Offers[k] = Offer(9 + k);
                break;
            case "chip":
                int pot = int.Parse(v[1], CultureInfo.InvariantCulture);
                int ask = int.Parse(v[2], CultureInfo.InvariantCulture);
                var p = camp.Pots[pot];
                // The amount given is the smallest of the ask, the embers held and the pot's
                // remaining price. For example, with price 40, filled 20, ask 50 and embers 30,
                // the amount is 20.
                int into = (int)Math.Min(Math.Min(ask, run.Embers), p.Price - p.Filled);
                run.Embers -= (uint)into;
                camp.Pots[pot] = p with { Filled = (ushort)(p.Filled + into), Given = (ushort)(p.Given + into) };
                break;
        }
        _part.FakeRun = run; _part.FakeCamp = camp;
    }

    /// <summary>
    /// The modifier index wraps around the catalog, and the price cycles through 40 to 70 in steps
    /// of 5. For example, k=6 gives 70 and k=9 gives 50.
    /// </summary>
    private static RunOffer Offer(int k) => new(
        ContentId.Hash(RunCatalog.Modifiers[k % RunCatalog.Modifiers.Count]),
        (ushort)(40 + 5 * (k % 7)), false);
}

/// <summary>The fake camp's senders: each request is recorded and applied to the fakes.</summary>
internal sealed class FakeCampActions : ICampActions
{
    private readonly RunScreensPart _part;
    private readonly RunScreensHolder _holder;
    public FakeCampActions(RunScreensPart part, RunScreensHolder holder)
        => (_part, _holder) = (part, holder);
    public void Buy(int offer, int slot) => Send($"buy {offer} {slot}");
    public void Reroll() => Send("reroll");
    public void ChipIn(int pot, int embers) => Send($"chip {pot} {embers}");
    /// <summary>
    /// The request is recorded first and then applied, so it stays in Sent even when Apply rejects
    /// it.
    /// </summary>
    private void Send(string request) { _part.Sent.Add(request); _holder.Apply(request); }
}
