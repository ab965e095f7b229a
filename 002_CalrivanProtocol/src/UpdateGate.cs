namespace Calrivan.Protocol;

/// <summary>
/// Client-side build verdict (ADR-0081): turns a connect verdict into the
/// update dialog the player is offered, if any.
/// </summary>
public sealed record UpdateGate(string RequiredBuild, string UpdateUrl, bool Force = false)
{
	/// <summary>Build the configured gate, or null when HG_UPDATE_URL is unset.
	/// Misconfiguration fails loud: a set url with a client build that is not a
	/// release build id (including <c>"unknown"</c>), or a non-http(s) url.</summary>
	public static UpdateGate? From(string? url, string clientBuild, string serverBuild, bool force = false)
	{
		// With no url there is no gate at all, so a build without update settings never offers a
		// dialog.
		if (string.IsNullOrEmpty(url)) return null;
		// An empty client build falls back to the server's build, so both pass through the same
		// release-id check below.
		var build = string.IsNullOrEmpty(clientBuild) ? serverBuild : clientBuild;
		// "unknown" is refused by name as well as through IsBuildId, since a gate keyed to it
		// would differ from every real client build.
		if (!UpdateOffer.IsBuildId(build) || build == "unknown")
			throw new ArgumentException($"HG_UPDATE_URL is set but the client build '{build}' is not a release build id (set HG_CLIENT_BUILD or build with HG_COMMIT)");
		if (url.Length > 512 || !UpdateOffer.IsToken(url)
			|| (!url.StartsWith("https://", StringComparison.Ordinal) && !url.StartsWith("http://", StringComparison.Ordinal)))
			throw new ArgumentException($"HG_UPDATE_URL '{url}' is not an http(s) URL without spaces");
		// Trailing slashes are dropped so the stored url has a single form.
		return new UpdateGate(build, url.TrimEnd('/'), force);
	}

	/// <summary>The dialog this verdict offers the player, or null when none
	/// is offered.</summary>
	public UpdateOffer? Judge(ConnectKey.Verdict verdict, string clientBuild)
		=> verdict switch
		{
			ConnectKey.Verdict.Mismatch when clientBuild != RequiredBuild => new UpdateOffer(RequiredBuild, UpdateUrl),
			ConnectKey.Verdict.Accept when Force && clientBuild != RequiredBuild => new UpdateOffer(RequiredBuild, UpdateUrl),
			_ => null,
		};
}
