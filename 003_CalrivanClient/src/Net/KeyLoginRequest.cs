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
}
