namespace Obririx.Net;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>One row of a protocol's packet table: a type, the party that sends it, and how it may travel.</summary>
/// <param name="Pooled">Cannot be attributed to a sender and must share a bucket with the other pooled types — see <see cref="RateLimiter"/>.</param>
/// <param name="OutsideWindow">Judged against a whole-second clock after the limiter move — see <see cref="RateLimiter"/>. Below-second buckets rate as zero and drop every input, so a tick-gate packet outside the window must be marked rather than capped.</param>
public readonly record struct PacketRow(
    byte Type,
    PacketDirection Direction,
    Delivery Delivery,
    PacketLimit? Limit = null,
    bool Pooled = false,
    bool OutsideWindow = false) {

    /// <summary>Whether this type is sent by the client — and therefore needs a rate limit.</summary>
    public bool ClientSends => Direction != PacketDirection.ToClient;
}

/// <summary>
/// A protocol's packet table (type byte → direction and delivery), with the queries a wire needs and a cross-check that keeps the table, its limits, and the enumeration from quietly disagreeing.
/// </summary>
/// <remarks>
/// <para>
/// The rows are what both sides write out once, so the byte never appears twice; <see cref="Of"/>, <see cref="DeliveryOf"/> and <see cref="ApplyTo"/> are the queries a wire calls at delivery time, with <see cref="Problems"/> checking a game's table against a type list.
/// </para>
/// </remarks>
public sealed class PacketCatalog {

    private readonly PacketRow[] _rows;
    /// <summary>
    /// One entry per possible type byte, so every lookup is a plain index.
    /// </summary>
    private readonly PacketRow?[] _byType = new PacketRow?[256];

    public PacketCatalog(IEnumerable<PacketRow> rows) {
        List<PacketRow> list = new(rows);
        foreach (PacketRow row in list) {
            // A type listed twice throws at construction.
            if (_byType[row.Type] is not null) throw new ArgumentException($"packet catalog: type {row.Type.ToString(CultureInfo.InvariantCulture)} listed twice", nameof(rows));
            _byType[row.Type] = row;
        }
        _rows = list.ToArray();
    }

    public ReadOnlySpan<PacketRow> Rows => _rows;

    /// <summary>The row for a type byte, or null for a byte this table does not name.</summary>
    public PacketRow? Of(byte type) => _byType[type];

    public Delivery DeliveryOf(byte type) => _byType[type] is { } row ? row.Delivery : throw new ArgumentException($"packet catalog: no row for type {type.ToString(CultureInfo.InvariantCulture)}", nameof(type));

    /// <summary>
    /// Install every client-sent type of this catalog into <paramref name="policy"/>, under its own bucket, per-second cap, and pooled flag.
    /// </summary>
    public RatePolicy ApplyTo(RatePolicy policy) {
        foreach (PacketRow row in _rows) {
            if (row.ClientSends) {
                // A client-sent row with no limit fails installation rather than being admitted
                // unlimited.
                PacketLimit limit = row.Limit ?? throw new InvalidOperationException($"packet catalog: client-sent type {row.Type.ToString(CultureInfo.InvariantCulture)} has no limit");
                policy.Limit(row.Type, limit, row.Pooled, row.OutsideWindow);
            }
        }
        return policy;
    }

    /// <summary>
    /// Problems between this table and the game's packet enumeration: every member of the enum with no row, every row the enum has no member for, a server-sent row with a limit, a client-sent row without one, and a non-byte enum.
    /// </summary>
    public List<string> Problems<TEnum>() where TEnum : struct, Enum {
        List<string> problems = new();
        // This is reported, and the table is still checked against the enum's values.
        if (Enum.GetUnderlyingType(typeof(TEnum)) != typeof(byte)) problems.Add($"{typeof(TEnum).Name} is not a byte enum");

        // which type bytes the enum has a member for, over the full byte range
        bool[] memberOf = new bool[256];
        foreach (TEnum value in Enum.GetValues<TEnum>()) {
            byte type = Convert.ToByte(value, CultureInfo.InvariantCulture);
            memberOf[type] = true;
            if (_byType[type] is null) problems.Add($"{value} has no row");
        }
        foreach (PacketRow row in _rows) {
            string type = row.Type.ToString(CultureInfo.InvariantCulture);
            if (!memberOf[row.Type]) problems.Add($"row {type} is no {typeof(TEnum).Name}");

            // limits are only applied to client-sent types, so one on a server-sent row would never take effect
            if (!row.ClientSends && (row.Limit is not null || row.Pooled || row.OutsideWindow)) problems.Add($"row {type} is server-sent but has a limit");
            // Any direction other than ToClient counts as client-sent and needs a limit.
            if (row.ClientSends && row.Limit is null) problems.Add($"row {type} is client-sent without a limit");
        }
        return problems;
    }
}
