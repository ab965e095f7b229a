using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Calrivan.Protocol;

namespace Calrivan.Client.Net;

/// <summary>
/// The key-file login's proof, riding in the connect data: the login kind, the key id, the world,
/// the client's clock and a fresh nonce (the server refuses a stale or repeated one), then for a
/// redemption the new key, and last a keyed hash over everything before it - with the key on file
/// for a login, with the invite's secret for a redemption. Integers are little-endian.
/// </summary>
public struct KeyLoginRequest
{
    public const int NonceBytes = 16;
    /// <summary>1 kind + 8 key id + 4 world + 8 clock + the nonce.</summary>
    const int HeaderSize = 1 + sizeof(ulong) + sizeof(int) + sizeof(long) + NonceBytes;

    public LoginKind Kind;
    public ulong KeyId;
    public int WorldId;
    public long NowMs;
    public byte[] Nonce;
    /// <summary>The key a redemption registers; null for a login.</summary>
    public byte[]? NewKey;
    public byte[] Mac;

    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(NonceBytes);

    public static KeyLoginRequest Login(byte[] key, ulong keyId, int world, long nowMs, byte[] nonce)
        => Signed(new KeyLoginRequest { Kind = LoginKind.Login, KeyId = keyId, WorldId = world, NowMs = nowMs, Nonce = nonce }, key);

    public static KeyLoginRequest Redeem(byte[] newKey, InviteCode invite, int world, long nowMs, byte[] nonce)
        => Signed(new KeyLoginRequest
        {
            Kind = LoginKind.Redeem, KeyId = invite.KeyId, WorldId = world, NowMs = nowMs, Nonce = nonce, NewKey = newKey,
        }, Encoding.ASCII.GetBytes(invite.Secret));

    static KeyLoginRequest Signed(KeyLoginRequest r, byte[] signingKey)
    {
        r.Mac = KeyCrypto.Mac(signingKey, r.Body());
        return r;
    }

    /// <summary>Whether the hash was made with <paramref name="signingKey"/>: the key on file for a login,
    /// the invite's secret (ASCII) for a redemption.</summary>
    public readonly bool Verify(ReadOnlySpan<byte> signingKey)
        => CryptographicOperations.FixedTimeEquals(KeyCrypto.Mac(signingKey, Body()), Mac);

    public readonly byte[] ToBytes()
    {
        var body = Body();
        var bytes = new byte[body.Length + KeyCrypto.MacBytes];
        body.CopyTo(bytes, 0);
        Mac.CopyTo(bytes, body.Length);
        return bytes;
    }

    readonly byte[] Body()
    {
        var bytes = new byte[HeaderSize + (Kind == LoginKind.Redeem ? KeyCrypto.KeyBytes : 0)];
        bytes[0] = (byte)Kind;
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(1), KeyId);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(9), WorldId);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(13), NowMs);
        Nonce.CopyTo(bytes, 21);
        NewKey?.CopyTo(bytes, HeaderSize);
        return bytes;
    }

    /// <summary>The server's read: a proof of the exact length its kind gives, or false.</summary>
    public static bool TryRead(ReadOnlySpan<byte> src, out KeyLoginRequest r)
    {
        r = default;
        if (src.IsEmpty || (LoginKind)src[0] is not (LoginKind.Login or LoginKind.Redeem)) return false;
        var kind = (LoginKind)src[0];
        var body = HeaderSize + (kind == LoginKind.Redeem ? KeyCrypto.KeyBytes : 0);
        if (src.Length != body + KeyCrypto.MacBytes) return false;
        r.Kind = kind;
        r.KeyId = BinaryPrimitives.ReadUInt64LittleEndian(src[1..]);
        r.WorldId = BinaryPrimitives.ReadInt32LittleEndian(src[9..]);
        r.NowMs = BinaryPrimitives.ReadInt64LittleEndian(src[13..]);
        r.Nonce = src.Slice(21, NonceBytes).ToArray();
        r.NewKey = kind == LoginKind.Redeem ? src.Slice(HeaderSize, KeyCrypto.KeyBytes).ToArray() : null;
        r.Mac = src[body..].ToArray();
        return true;
    }
}
