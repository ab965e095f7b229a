using System;

namespace Obririx.Net;

/// <summary>
/// Client-side session: transport plus the Validating → Connecting →
/// Connected → Ended state machine. Composition—the transport keeps no
/// reference back.
/// </summary>
public sealed class ClientSession : IClientEvents, IDisposable {
	private readonly IClientTransport _transport;
	private IClientEvents? _events;

	public ClientSession(IClientTransport transport) => _transport = transport;

	public IClientTransport Transport => _transport;

	public SessionState State { get; private set; }

	public SessionEnd? End { get; private set; }

	/// <summary>
	/// The current connection number, incremented on every connect attempt
	/// so consumers can tell the current connection from an earlier one.
	/// </summary>
	public int Connection { get; private set; }

	/// <summary>Start connecting; the connect data is the versioned key.</summary>
	public void Connect(string host, int port, string key, int protocol, string build, ReadOnlySpan<byte> proof = default)
		=> ConnectWithKey(host, port, VersionedKey.For(key, protocol, build), proof);

	/// <summary>
	/// Start connecting under an already-assembled connect key;
	/// <see cref="Connect"/> assembles the versioned key through here.
	/// </summary>
	public void ConnectWithKey(string host, int port, string connectKey, ReadOnlySpan<byte> proof = default) {
		State = SessionState.Connecting;
		// Counted on every attempt, including one made while already connected.
		++Connection;
		// The connect key opens the connect data; the proof, if any,
		// rides behind it.
		_transport.Connect(host, port, ConnectData.Write(connectKey, proof));
	}

	/// <summary>Drain pending events on the calling thread.</summary>
	public void Poll(IClientEvents? events = null) {
		// The sink is set only for this call. The finally clears it even when a handler throws, so
		// a stale sink is never kept.
		_events = events;
		try {
			// The transport calls back into this session, which updates State and End before
			// forwarding to the sink.
			_transport.Poll(this);
		} finally {
			_events = null;
		}
	}

	public void Send(ReadOnlySpan<byte> data, Delivery delivery) => _transport.Send(data, delivery);

	/// <summary>Close the connection gracefully.</summary>
	public void Disconnect() {
		_transport.Disconnect();
		// Only a live connection is marked ended here. An already ended session keeps its recorded
		// end.
		if (State is SessionState.Connecting or SessionState.Connected) {
			State = SessionState.Ended;
			End = SessionEnd.Of(DisconnectInfo.LocalClose);
		}
	}

	public int RoundTripMs => _transport.RoundTripMs;

	void IClientEvents.OnConnected() {
		// State changes before forwarding, so the handler already sees Connected.
		State = SessionState.Connected;
		_events?.OnConnected();
	}

	void IClientEvents.OnDisconnected(DisconnectInfo info) {
		State = SessionState.Ended;
		End = SessionEnd.Of(info);
		_events?.OnDisconnected(info);
	}

	void IClientEvents.OnReceive(ReadOnlySpan<byte> data) => _events?.OnReceive(data);

	public void Dispose() => _transport.Dispose();
}
