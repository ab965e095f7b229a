using System;
using System.IO;
using Calrivan.Protocol;
using Obririx.Net;
using Godot;

namespace Calrivan.Client.Net;

// Answers the server's own question: asks for the character roster when it connects, plays the
// character it names (or creates one), and puts nothing on the wire until the server asks.
// `--server=` is the address, not an identity: a shipped build must never carry one owner's key.
public sealed class KeyFileLogin
{
    public const string DefaultPath = "user://hearthgrove.key";

    /// <summary>
    /// Pre-incremented, so the first request carries 1; a ushort wraps after 65535.
    /// </summary>
    ushort _seq;
    bool _asked;
    public bool AutoPick { get; init; }
    public bool Active { get; private set; }
    public CharacterReplyPacket? LastReply { get; private set; }
    public event Action<CharacterReplyPacket>? Replied;

    /// <summary>Where the login's progress lines go: Godot's output, unless code run without the
    /// engine sets its own.</summary>
    public static Action<string> Print { get; set; } = GD.Print;

    public static string KeyPath(ServerEndpoint server)
    {
        var path = server.KeyFile ?? DefaultPath;
        // user:// and res:// are Godot's own paths; the file system needs the real one.
        if (path.StartsWith("user://", StringComparison.Ordinal)
            || path.StartsWith("res://", StringComparison.Ordinal))
            path = ProjectSettings.GlobalizePath(path);
        return path;
    }

    // The id already on disk, or 0 - whether anything here would log in at all, and whether
    // a write would overwrite the same pilot.
    public static ulong KeyIdOnFile(ServerEndpoint server)
    {
        var path = KeyPath(server);
        // A missing file reads as 0, the same as a file with no id.
        if (!File.Exists(path)) return 0;
        using var file = KeyFile.Parse(File.ReadAllText(path));
        return file?.KeyId ?? 0;
    }

    // True when a login offer is still a login: a key on disk, or Steam's own ticket.
    public static bool CanLogIn(ServerEndpoint server) => KeyIdOnFile(server) != 0
        || SteamTicket.Shared != null;

    // The packet that opens the login, or none when there is nothing to log in with - the owner
    // reads the log line instead. An invite wins over a key already on disk, and writes the new
    // key before the redemption leaves. Without an invite or a key file, Steam's ticket is used.
    public byte[] Proof(ServerEndpoint server)
    {
        // Cleared on every call, so a proof that returns nothing leaves Connected doing nothing.
        Active = false;
        var path = KeyPath(server);
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A world of 0 or less falls back to world 1.
        int world = server.WorldId > 0 ? server.WorldId : 1;
        if (server.Invite != null)
        {
            if (!InviteCode.TryParse(server.Invite, out var claimed))
            {
                GD.PushError("login: that is not an invite code (it looks like "
                    + "12-ABCDE-FGHJK-MNPQR-STVWX)");
                return [];
            }
            using var fresh = new KeyFile(claimed.KeyId, KeyCrypto.NewKey());
            // The key is written before the redeem packet is built, and any key file already at
            // this path is replaced.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, fresh.Serialize());
            Print($"login: redeeming the invite for key {claimed.KeyId}; key file {path}");
            Active = true;
            return KeyLoginRequest.Redeem(fresh.Key, claimed, world, nowMs,
                KeyLoginRequest.NewNonce()).ToBytes();
        }
        // Only a missing file falls back to Steam; a file that does not parse stops the login
        // below.
        if (!File.Exists(path))
            return SteamProof(world);
        using var file = KeyFile.Parse(File.ReadAllText(path));
        if (file == null)
        {
            GD.PushError($"login: {path} is not a key file; ask the owner for a new invite code");
            return [];
        }
        Active = true;
        return KeyLoginRequest.Login(file.Key, file.KeyId, world, nowMs,
            KeyLoginRequest.NewNonce()).ToBytes();
    }

    // No key file and no invite: the proof is Steam's own ticket. A ticket Steam has not
    // finished is told to the owner, who can read the console.
    byte[] SteamProof(int world)
    {
        var steam = SteamTicket.Shared;
        if (steam == null) return [];
        var ticket = steam.Take();
        if (ticket == null)
        {
            GD.PushWarning("login: Steam has no ticket ready yet; try again in a moment");
            return [];
        }
        Print($"login: logging in with Steam (app {steam.AppId})");
        Active = true;
        return new SteamLoginRequest
        {
            WorldId = world,
            AppId = steam.AppId,
            Ticket = ticket,
        }.ToBytes();
    }

    // The roster is asked the moment the channel is up, before anything is shown - the
    // answer decides whether the character form appears at all. Does nothing when a login
    // was not sent: the server leaves those peers waiting. One ask per session, so a late
    // reply does not run the pick twice.
    public void Connected(Action<byte[]> sendReliable)
    {
        if (!Active || _asked) return;
        _asked = true;
        Send(sendReliable, CharacterOp.List, 0, default);
    }

    // data is the message type byte, then the body. With AutoPick, the first character listed
    // is played; an empty roster creates one.
    public void Reply(ReadOnlySpan<byte> data, Appearance look, Action<byte[]> sendReliable)
    {
        // Slicing past the type byte throws on an empty span.
        var reader = new WireReader(data[1..]);
        var reply = CharacterReplyPacket.Read(ref reader);
        LastReply = reply;
        if (reply.Code.Length > 0) GD.PushWarning($"login: character {reply.Op} refused ({reply.Code})");
        Replied?.Invoke(reply);
        // Refusals and Select replies end the auto-pick, so a Select answer never triggers another
        // Select.
        if (!AutoPick || reply.Code.Length > 0 || reply.Op == CharacterOp.Select) return;
        // Any reply other than Select that lists characters plays the first one, including the
        // reply to a Create.
        if (reply.Characters.Length > 0)
        {
            var first = reply.Characters[0];
            Print($"login: playing {first.Look.Name} (character {first.Id})");
            Send(sendReliable, CharacterOp.Select, first.Id, default);
        }
        else if (reply.Op == CharacterOp.List)
        {
            // With nothing kept, a new one stands up.
            if (look.Name.Length == 0) look = look with { Name = "Wanderer" };
            Print($"login: no character yet; creating {look.Name}");
            Send(sendReliable, CharacterOp.Create, 0, look);
        }
    }

    public void Send(Action<byte[]> sendReliable, CharacterOp op, ulong id, Appearance look)
    {
        var buffer = new byte[66];
        var request = new CharacterRequestPacket
        {
            Seq = ++_seq,
            Op = op,
            CharacterId = id,
            Look = look,
        };
        // Write returns the bytes used out of the 66-byte buffer; only those bytes are copied and
        // sent.
        int size = request.Write(buffer);
        sendReliable(buffer.AsSpan(0, size).ToArray());
    }
}
