using System;
using System.Globalization;
using System.Security.Cryptography;

namespace Calrivan.Client.Net;

/// <summary>
/// The login key kept on disk: the key id the server knows it by and the secret key itself, as
/// two <c>name=value</c> lines. Disposing wipes the key from memory.
/// </summary>
public sealed class KeyFile : IDisposable
{
    public KeyFile(ulong keyId, byte[] key)
    {
        KeyId = keyId;
        Key = key;
    }

    public ulong KeyId { get; }
    public byte[] Key { get; }

    public string Serialize()
        => string.Create(CultureInfo.InvariantCulture, $"key_id={KeyId}\nkey={Convert.ToBase64String(Key)}\n");

    /// <summary>The file's contents as a key, or null when they are not one.</summary>
    public static KeyFile? Parse(string text)
    {
        ulong keyId = 0;
        byte[]? key = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var value = line[(eq + 1)..];
            switch (line[..eq])
            {
                case "key_id":
                    if (!ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out keyId)) return null;
                    break;
                case "key":
                    key = new byte[KeyCrypto.KeyBytes];
                    if (!Convert.TryFromBase64String(value, key, out var n) || n != KeyCrypto.KeyBytes) return null;
                    break;
            }
        }
        return keyId != 0 && key != null ? new KeyFile(keyId, key) : null;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(Key);
}

/// <summary>The login's cryptography: fresh keys and nonces, and the proof's keyed hash.</summary>
public static class KeyCrypto
{
    public const int KeyBytes = 32;
    public const int MacBytes = 32;

    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(KeyBytes);

    public static byte[] Mac(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data) => HMACSHA256.HashData(key, data);
}
