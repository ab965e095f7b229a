namespace Obririx.Net;

using System;

/// <summary>
/// A discovery probe: a fixed-size query that starts with one tag, and an answer that starts with another and carries a payload.
/// A reply carrying the answer tag is a reply to the query; the replies stay distinguishable from the query, which is what keeps two sides that both answer from answering back and forth without end.
/// </summary>
public sealed class HelloProbe {

    private readonly byte[] _queryTag, _answerTag;

    /// <summary>Assemble a probe. The query is <paramref name="querySize"/> bytes — long enough to stand apart from the game's traffic on a socket that receives both — of which the tag and the query's payload are the content.</summary>
    public HelloProbe(ReadOnlySpan<byte> queryTag, int querySize, ReadOnlySpan<byte> answerTag) {
        if (queryTag.IsEmpty || answerTag.IsEmpty) throw new ArgumentException("hello tags must not be empty");
        // The query must have at least one byte past its tag, and the answer tag must fit in a
        // query, so MaxAnswerPayload is never negative. A 16-byte query with a 4-byte answer tag
        // allows 12 payload bytes.
        if (querySize <= queryTag.Length || answerTag.Length > querySize) throw new ArgumentOutOfRangeException(nameof(querySize), "query too short for its tags");
        // Tags are copied, so later changes to the caller's buffers do not alter the probe.
        _queryTag = queryTag.ToArray();
        _answerTag = answerTag.ToArray();
        QuerySize = querySize;
    }

    /// <summary>The length of a query, for sizing the receiving side's buffer.</summary>
    public int QuerySize { get; }

    /// <summary>The longest payload an answer may carry — the query's length less the answer tag, so an answer is never longer than its query.</summary>
    public int MaxAnswerPayload => QuerySize - _answerTag.Length;

    /// <summary>Build a query carrying <paramref name="payload"/>, which must fit after the tag in a datagram of <see cref="QuerySize"/> bytes.</summary>
    public byte[] Query(ReadOnlySpan<byte> payload = default) {
        if (_queryTag.Length + payload.Length > QuerySize) throw new ArgumentOutOfRangeException(nameof(payload), "hello query payload too long");
        // Always the full size, zero-filled past the payload, so IsQuery's exact length test
        // matches it.
        byte[] data = new byte[QuerySize];
        _queryTag.CopyTo(data, 0);
        payload.CopyTo(data.AsSpan(_queryTag.Length));
        return data;
    }

    /// <summary>Whether <paramref name="data"/> is a query this side answers.</summary>
    public bool IsQuery(ReadOnlySpan<byte> data) => data.Length == QuerySize && data.StartsWith(_queryTag);

    /// <summary>A query's payload — what the consuming game agreed to send, whatever it means to the answering side.</summary>
    public ReadOnlySpan<byte> QueryPayload(ReadOnlySpan<byte> query) => query[_queryTag.Length..];

    /// <summary>Build an answer carrying <paramref name="payload"/>, which must not be longer than the query was.</summary>
    public byte[] Answer(ReadOnlySpan<byte> payload) {
        if (payload.Length > MaxAnswerPayload) throw new ArgumentOutOfRangeException(nameof(payload), "hello answer larger than the query");
        // Sized to the payload with no padding, unlike a query.
        byte[] data = new byte[_answerTag.Length + payload.Length];
        _answerTag.CopyTo(data, 0);
        payload.CopyTo(data.AsSpan(_answerTag.Length));
        return data;
    }

    /// <summary>
    /// Whether <paramref name="data"/> is a well-formed answer carrying <paramref name="payloadSize"/> bytes, and if so the payload itself — the receiving side's equivalent of <see cref="HelloProbe.IsQuery"/>: an answer of any other size is not one of this protocol's packets.
    /// </summary>
    public bool TryReadAnswer(ReadOnlySpan<byte> data, int payloadSize, out ReadOnlySpan<byte> payload) {
        payload = default;
        // Exact length only. An answer whose payload is shorter or longer than expected is treated
        // as foreign traffic.
        if (data.Length != _answerTag.Length + payloadSize || !data.StartsWith(_answerTag)) return false;
        payload = data[_answerTag.Length..];
        return true;
    }
}
