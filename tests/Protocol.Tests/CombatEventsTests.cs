/*
 * Writes a two-event combat packet by hand, field by field, and checks that
 * CombatEventsPacket.Read returns both events and uses up every written byte. The final byte of
 * each event is read as a reaction level or as a practice drill, depending on its outcome.
 */
using Calrivan.Protocol;
using Calrivan.World.Ports;
using Obririx.Net;

namespace Calrivan.Protocol.Tests;

public sealed class CombatEventsTests
{
    [Fact]
    public void AReactionReadsItsLevelAndAPracticeItsDrill()
    {
        // Tick, count, then each event: outcome, attacker, gen, target, gen, damage, ago, its ride.
        var b = new byte[64];
        var w = new WireWriter(b);
        w.U32(500); w.VarU(2);
        w.U8((byte)CombatOutcome.Reaction); w.VarU(1); w.U8(1); w.VarU(2); w.U8(1); w.VarU(0); w.VarU(0); w.U8(3);
        w.U8((byte)CombatOutcome.Practice); w.VarU(1); w.U8(1); w.VarU(2); w.U8(1); w.VarU(4); w.VarU(0); w.U8((byte)PracticeDrill.PerfectGuard);
        var r = new WireReader(b.AsSpan(0, w.Position));
        var got = new CombatEvent[2];
        Assert.Equal(2, CombatEventsPacket.Read(ref r, out _, got));
        // The reader must stop exactly at the end of what was written.
        Assert.Equal(w.Position, r.Position);
        // A reaction event leaves Drill at its default value.
        Assert.Equal((3, default(PracticeDrill)), (got[0].Reaction, got[0].Drill));
        Assert.Equal((PracticeDrill.PerfectGuard, 4), (got[1].Drill, got[1].Damage));
    }
}
