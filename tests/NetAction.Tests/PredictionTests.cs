/*
 * Tests client-side prediction with a walk along one axis. InputHistory holds the sent inputs and
 * Predictor records the predicted state for each tick. After a correction, the predictor replays
 * the unacknowledged inputs on top of the server's state. A second test checks that ClockSync,
 * after offset samples and repeated slewing, holds a fixed offset.
 */
using Obririx.Net.Action;

namespace Obririx.Net.Action.Tests;

public sealed class PredictionTests
{
    private struct Input { public ushort Seq; public int Dx; }

    private struct State { public int X; }

    private readonly struct Inputs : ISequencedInput<Input>
    {
        public static ushort SeqOf(in Input e) => e.Seq;
        public static Input WithSeq(in Input e, ushort seq) => e with { Seq = seq };
    }

    private readonly struct Walk : IPredictionPolicy<State, Input, object?>
    {
        public static void Step(object? context, ref State s, in Input e, long tick) => s.X += e.Dx;
        public static bool Matches(in State predicted, in State server, long nextTick) => predicted.X == server.X;
    }

    [Fact]
    public void ReplaysTheUnacknowledgedInputsAfterACorrection()
    {
        var history = new InputHistory<Input, Inputs>(16);
        var predictor = new Predictor<State, Input, object?, Walk>(16);
        var now = new State();
        for (int tick = 0; tick < 5; tick++)
        {
            var input = new Input { Dx = tick + 1 };
            history.Push(ref input);
            Walk.Step(null, ref now, in input, tick);
            // Predicted X after ticks 0 to 4 is 1, 3, 6, 10 and 15.
            predictor.Record(tick, in now);
        }
        // Predicted 1 + 2 = 3 after input 1; the server moved the player to 100 instead.
        var server = new State { X = 100 };
        // Replay starts from the server's state at tick 1 and reapplies the inputs of ticks 2 to 4
        // (Dx 3, 4, 5), giving 112.
        var replayed = predictor.Replay(null, ref server, 1, 5, history);
        Assert.Equal(100 + 3 + 4 + 5, replayed.X);
        // One misprediction (a prediction of 3 against 100) and three inputs replayed.
        Assert.Equal((1L, 3L), (predictor.Mispredictions, predictor.Replayed));
        // The record for tick 4 now holds the corrected 112 in place of 15.
        Assert.Equal(112, predictor.At(4).X);
    }

    [Fact]
    public void ClockSettlesOnAFixedOffset()
    {
        var clock = new ClockSync(new ClockSyncSettings { SnapMs = 200, SlewPerMs = 10 });
        clock.AddOffsetSample(900);
        // The first sample, 900, is followed by four more before the clock is slewed in 16 ms
        // frames.
        foreach (long sample in new long[] { 960, 1000, 940, 990 }) clock.AddOffsetSample(sample);
        for (int frame = 0; frame < 100; frame++) clock.Slew(16);
        Assert.Equal(1000, clock.Offset);
        // One more slew leaves the offset at 1000, so it has settled and does not overshoot.
        clock.Slew(16);
        Assert.Equal(1000, clock.Offset);
    }
}
