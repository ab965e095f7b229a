/*
 * Checks the generic entity snapshot path with a two-field row schema, then the refusal payload
 * carried in rejected connections. The local Send builds a snapshot against a baseline and decodes
 * it against the client's held rows. It asserts that the decoder produces exactly the rows the
 * builder reports as known, and returns those rows as the next baseline.
 */
using Obririx.Net;

namespace Obririx.Net.Tests;

public sealed class WireTests
{
    private struct Row
    {
        public uint Id;
        public byte Age;
        public int X;
        public byte Hp;
    }

    private readonly struct RowSchema : IEntitySchema<Row>
    {
        /// <summary>
        /// x is a signed varint sent as a delta, and hp is one byte; their order fixes the indices
        /// that Get and Set use.
        /// </summary>
        public static EntityField[] Fields { get; } = [EntityField.VarS("x", 0).AsDelta(), EntityField.U8("hp", 1)];
        public static uint IdOf(in Row e) => e.Id;
        public static void SetId(ref Row e, uint id) => e.Id = id;
        public static byte AgeOf(in Row e) => e.Age;
        public static void SetAge(ref Row e, byte age) => e.Age = age;
        public static void Get(in Row e, Span<long> v) { v[0] = e.X; v[1] = e.Hp; }
        public static void Set(ref Row e, ReadOnlySpan<long> v) { e.X = (int)v[0]; e.Hp = (byte)v[1]; }
    }

    private static Row R(uint id, int x, byte hp) => new() { Id = id, X = x, Hp = hp };

    [Fact]
    public void EntityRowsDecodeToWhatTheBuilderKnows()
    {
        var builder = new EntitySnapshotBuilder<Row, RowSchema>();
        var buffer = new byte[256];
        var removed = new uint[8];
        Row[] Send(Row[] baseline, Row[] held, Row[] world, out Row[] client)
        {
            var known = new Row[world.Length];
            // Delta encoding is requested only when a baseline exists; count is how many rows the
            // builder records as known to the client.
            var stats = builder.Build(baseline, baseline.Length > 0, world, default, 256, 64, buffer, known, out int count);
            // Sized for held plus world rows, so the decoder has room whatever it carries over.
            client = new Row[held.Length + world.Length];
            int n = EntitySnapshotDecoder<Row, RowSchema>.Decode(buffer.AsSpan(0, stats.Bytes), held, client, removed);
            Assert.Equal(known[..count], client[..n]);
            client = client[..n];
            return known[..count];
        }
        var first = Send([], [], [R(1, 10, 5), R(4, -3, 9), R(9, 0, 1)], out var client);
        // Against the first rows: 1 is unchanged, 4 moves to 500, 9 is gone and 12 is new.
        var second = Send(first, client, [R(1, 10, 5), R(4, 500, 9), R(12, 7, 7)], out client);
        // Row 1, sent unchanged, comes back with age 1; the moved row 4 and the new row 12 come
        // back with age 0.
        Assert.Equal([(1u, 10, (byte)1), (4u, 500, (byte)0), (12u, 7, (byte)0)], client.Select(r => (r.Id, r.X, r.Age)));

        // An update needs the baseline it was built against, and a section has no trailing bytes.
        var known = new Row[4];
        // A delta built against second, holding only row 1 moved to x 11.
        var delta = builder.Build(second, true, [R(1, 11, 5)], default, 256, 64, buffer, known, out _);
        // Decoding against an empty held set fails, because the delta refers to a baseline the
        // decoder lacks.
        Assert.Throws<FormatException>(() => EntitySnapshotDecoder<Row, RowSchema>.Decode(buffer.AsSpan(0, delta.Bytes), [], new Row[4], removed));
        // The right baseline but one extra byte still fails.
        Assert.Throws<FormatException>(() => EntitySnapshotDecoder<Row, RowSchema>.Decode(buffer.AsSpan(0, delta.Bytes + 1), second, new Row[4], removed));
    }

    [Fact]
    public void RefusalsReadBackOrNotAtAll()
    {
        var until = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000);
        var data = RefusalData.Write("banned", until);
        var end = SessionEnd.Of(new DisconnectInfo(DisconnectKind.Rejected, data));
        Assert.Equal((EndReason.Refused, "banned", (DateTimeOffset?)until), (end.Reason, end.Code, end.Until));
        // One byte short and one byte extra are both refused.
        Assert.False(RefusalData.TryRead(data.AsSpan(0, data.Length - 1), out _, out _));
        Assert.False(RefusalData.TryRead([.. data, 0], out _, out _));
        // The refusal tag followed by a body that does not parse gives Aborted rather than
        // Refused.
        Assert.Equal(EndReason.Aborted, SessionEnd.Of(new DisconnectInfo(DisconnectKind.Rejected, [RefusalData.Tag, 9])).Reason);
        // A close by the remote is Ended whatever data it carries.
        Assert.Equal(EndReason.Ended, SessionEnd.Of(new DisconnectInfo(DisconnectKind.ClosedByRemote, [1, 2])).Reason);
    }
}
