using System;

namespace Obririx.Net;

/// <summary>
/// Why a connection ended, as the consumer sees it: the transport close
/// kind beside whatever the close's data bytes carried, parsed once so no
/// consumer re-parses the data. <see cref="Of"/> reads a disconnect into
/// its end: a rejection carrying the server's protocol and build is
/// <see cref="EndReason.Rejected"/>, a rejection carrying a refusal code
/// is <see cref="EndReason.Refused"/>, any other rejection is
/// <see cref="EndReason.Aborted"/>; a remote close carrying a refusal
/// code is <see cref="EndReason.Kicked"/>; every other disconnect is a
/// clean <see cref="EndReason.Ended"/>.
/// </summary>
/// <param name="Reason">The classification.</param>
/// <param name="Kind">The underlying transport close kind.</param>
/// <param name="Data">The close's original data bytes.</param>
/// <param name="Code">
/// The refusal code—<c>"kicked"</c>, <c>"banned"</c>, any string; empty
/// when none was carried.
/// </param>
/// <param name="Until">A temporary refusal's expiry, when carried.</param>
/// <param name="ServerProtocol">
/// A rejection's server protocol, 0 when none was carried.
/// </param>
/// <param name="ServerBuild">
/// A rejection's server build, empty when none was carried.
/// </param>
public readonly record struct SessionEnd(
	EndReason Reason,
	DisconnectKind Kind,
	byte[] Data,
	string Code = "",
	DateTimeOffset? Until = null,
	int ServerProtocol = 0,
	string ServerBuild = "") {
	public static SessionEnd Of(DisconnectInfo info) {
		// Null data becomes empty, so Data is never null.
		byte[] data = info.Data ?? Array.Empty<byte>();
		switch (info.Kind) {
			case DisconnectKind.Rejected:
				// The version reject is tried first, so data that parses as both counts as
				// Rejected.
				if (VersionedKey.TryReadReject(data, out int protocol, out string build))
					return new SessionEnd(EndReason.Rejected, info.Kind, data, "", null, protocol, build);
				if (RefusalData.TryRead(data, out string code, out DateTimeOffset? until))
					return new SessionEnd(EndReason.Refused, info.Kind, data, code, until);
				return new SessionEnd(EndReason.Aborted, info.Kind, data);
			case DisconnectKind.ClosedByRemote:
				// Switch sections share one scope, so these out variables need names distinct from
				// the ones above.
				if (RefusalData.TryRead(data, out string kickCode, out DateTimeOffset? kickUntil))
					return new SessionEnd(EndReason.Kicked, info.Kind, data, kickCode, kickUntil);
				// A remote close without a refusal code falls through to Ended.
				break;
		}
		return new SessionEnd(EndReason.Ended, info.Kind, data);
	}
}
