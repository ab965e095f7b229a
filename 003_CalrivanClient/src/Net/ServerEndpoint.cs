using System.Collections.Generic;
using System.Globalization;

namespace Calrivan.Client.Net;

/// <summary>
/// Where the session connects and what it logs in with, read from the launch values:
/// <c>--server=host[:port]</c>, <c>--world=</c>, <c>--invite=</c>, <c>--key=</c> (the connect key)
/// and <c>--keyfile=</c>. Without <c>--server=</c> the session looks for a server on this machine.
/// </summary>
public sealed record ServerEndpoint(
    string Host,
    int Port,
    int WorldId = 0,
    string? Invite = null,
    string Key = "",
    string? KeyFile = null)
{
    public const string DefaultHost = "127.0.0.1";
    public const int DefaultPort = 9050;

    public static ServerEndpoint Parse(IReadOnlyDictionary<string, string> values)
    {
        var host = DefaultHost;
        var port = DefaultPort;
        if (Value(values, "server") is { } server)
        {
            // The port follows the last colon; a value without one keeps the default port.
            var colon = server.LastIndexOf(':');
            host = colon > 0 ? server[..colon] : server;
            if (colon > 0 && int.TryParse(server[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var p)
                && p is > 0 and <= 65535)
                port = p;
        }
        // 0 is "no world given": the hello's advert fills it in.
        var world = Value(values, "world") is { } w
            && int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
        return new ServerEndpoint(host, port, world, Value(values, "invite"), Value(values, "key") ?? "",
            Value(values, "keyfile"));
    }

    // A blank value counts as not given.
    static string? Value(IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out var v) && v.Trim().Length > 0 ? v.Trim() : null;
}
