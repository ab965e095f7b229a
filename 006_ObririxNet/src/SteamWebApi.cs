/*
 * Checks a client session ticket against the Steam partner Web API and reduces every outcome to
 * Ok, Refused or Down. Authenticate builds the query and calls the injected getter, which defaults
 * to HttpsGet. HttpsGet speaks HTTP/1.0 over TLS and passes the raw bytes to ParseHttp, and a 200
 * body goes on to Parse. Transport and format failures become Down, while an explicit error or a
 * non-OK result becomes Refused.
 */
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Obririx.Net;

public readonly record struct SteamTicketResult(SteamAnswer Answer, long SteamId = 0, long OwnerSteamId = 0, bool PublisherBanned = false)
{
    public static readonly SteamTicketResult Refused = new(SteamAnswer.Refused);
    public static readonly SteamTicketResult Down = new(SteamAnswer.Down);
}

public readonly record struct SteamHttpReply(int Status, byte[] Body)
{
    public static readonly SteamHttpReply None = new(0, Array.Empty<byte>());
}

public sealed class SteamWebApi
{
    public const string PartnerHost = "partner.steam-api.com";
    private const int HttpsPort = 443;private const int MaxReplyBytes = 65536;private readonly string _key;private readonly Func<string, SteamHttpReply> _get;
    public SteamWebApi(string publisherKey, Func<string, SteamHttpReply> get = null) { _key = publisherKey; _get = get ?? (path => HttpsGet(PartnerHost, path)); }
    public SteamTicketResult Authenticate(uint appId, ReadOnlySpan<byte> ticket, string identity)
    {
        // Ticket bytes are sent as uppercase hex and key and identity are URL-escaped; the
        // invariant culture keeps appId as plain digits.
        string path = string.Create(CultureInfo.InvariantCulture, $"/ISteamUserAuth/AuthenticateUserTicket/v1/?key={Uri.EscapeDataString(_key)}&appid={appId}&ticket={Convert.ToHexString(ticket)}&identity={Uri.EscapeDataString(identity)}");
        var reply = _get(path);
        // Any status but 200 gives Down, including 0 from a failed request.
        return reply.Status == 200 ? Parse(reply.Body) : SteamTicketResult.Down;
    }
    public static SteamTicketResult Parse(ReadOnlySpan<byte> json)
    {
        try
        {
            using var document = JsonDocument.Parse(json.ToArray());
            if (!document.RootElement.TryGetProperty("response", out var response)) return SteamTicketResult.Down;
            if (response.TryGetProperty("error", out _)) return SteamTicketResult.Refused;
            if (!response.TryGetProperty("params", out var p)) return SteamTicketResult.Down;
            // A missing result, or any value other than OK, counts as a refusal.
            if (!p.TryGetProperty("result", out var result) || result.GetString() != "OK") return SteamTicketResult.Refused;
            if (!TryId(p, "steamid", out long steam)) return SteamTicketResult.Down;
            // Owner falls back to the ticket's own id when ownersteamid is absent or invalid.
            long owner = TryId(p, "ownersteamid", out long o) ? o : steam;
            bool banned = p.TryGetProperty("publisherbanned", out var b) && b.ValueKind == JsonValueKind.True;
            return new(SteamAnswer.Ok, steam, owner, banned);
        }
        catch (JsonException) { return SteamTicketResult.Down; }
    }
    private static bool TryId(JsonElement p, string name, out long id)
    {
        id = 0;
        // Only a JSON string of plain digits that parses to a positive long passes, so "0", "-5"
        // or a bare number all fail.
        return p.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;
    }
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    public static SteamHttpReply HttpsGet(string host, string pathAndQuery)
    {
        try
        {
            // One five-second deadline covers the connect, the handshake and every read.
            using var deadline = new CancellationTokenSource(Timeout);
            using var tcp = new TcpClient();
            tcp.ConnectAsync(host, HttpsPort, deadline.Token).AsTask().GetAwaiter().GetResult();
            using var tls = new SslStream(tcp.GetStream());
            tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, deadline.Token).GetAwaiter().GetResult();
            // Under HTTP/1.0 the server closes the connection after its reply, and that close ends
            // the read loop when a read returns 0.
            tls.Write(Encoding.ASCII.GetBytes($"GET {pathAndQuery} HTTP/1.0\r\nHost: {host}\r\nAccept: application/json\r\n\r\n"));
            using var buffer = new MemoryStream();
            var chunk = new byte[4096];
            int n;
            while ((n = tls.ReadAsync(chunk, deadline.Token).AsTask().GetAwaiter().GetResult()) > 0 && buffer.Length < MaxReplyBytes) buffer.Write(chunk, 0, n);
            return ParseHttp(buffer.ToArray());
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or System.Security.Authentication.AuthenticationException) { return SteamHttpReply.None; }
    }
    public static SteamHttpReply ParseHttp(ReadOnlySpan<byte> response)
    {
        int end = response.IndexOf("\r\n\r\n"u8);
        if (end < 0 || !response.StartsWith("HTTP/1."u8) || response.Length < 12) return SteamHttpReply.None;
        // Bytes 9 to 11 hold the status, so "HTTP/1.1 200 OK" gives 200. The body is everything
        // after the first blank line, kept unchanged.
        return int.TryParse(response.Slice(9, 3), NumberStyles.None, CultureInfo.InvariantCulture, out int status) ? new(status, response[(end + 4)..].ToArray()) : SteamHttpReply.None;
    }
}
