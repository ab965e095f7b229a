using System.Net;

namespace Obririx.Net;

/// <summary>
/// One connect as the handler sees it: what the key said, and the request to accept, reject or
/// hold for later. Proof is a copy, so a deferred attempt may keep it.
/// </summary>
public sealed class ConnectAttempt
{
    private readonly IConnectRequest _request;

    public ConnectAttempt(IConnectRequest request, UInt128 source, bool loopback, VersionedKey.Verdict verdict,
        int protocol, string build, byte[] proof)
    {
        _request = request;
        Remote = request.Remote;
        Source = source;
        Loopback = loopback;
        Verdict = verdict;
        Protocol = protocol;
        Build = build;
        Proof = proof;
    }

    public IPEndPoint Remote { get; }
    /// <summary>The <see cref="SourcePrefix"/> key of the remote.</summary>
    public UInt128 Source { get; }
    public bool Loopback { get; }
    public VersionedKey.Verdict Verdict { get; }
    /// <summary>The protocol and build the client's key named.</summary>
    public int Protocol { get; }
    public string Build { get; }
    /// <summary>The bytes after the key in the connect data.</summary>
    public byte[] Proof { get; }

    /// <summary>Whether Accept or Reject has been called.</summary>
    public bool Decided { get; private set; }

    /// <summary>Whether the request is being held for a later decision.</summary>
    public bool Deferred { get; private set; }

    /// <summary>Admit the connect; the peer id, as the transport reports it.</summary>
    public int Accept()
    {
        Decided = true;
        return _request.Accept();
    }

    public void Reject(ReadOnlySpan<byte> data = default)
    {
        Decided = true;
        _request.Reject(data);
    }

    /// <summary>Hold the request unanswered; false when the transport cannot hold it.</summary>
    public bool Defer()
    {
        Deferred = !Decided && _request is IDeferrableConnectRequest d && d.TryDefer();
        return Deferred;
    }
}
