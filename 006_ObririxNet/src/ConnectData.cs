using System;
using System.Buffers.Binary;
using System.Text;

namespace Obririx.Net;

/// <summary>
/// The connect data as carried on the wire: a u16-LE length prefix
/// (0 for the empty key, otherwise the key's byte count plus one), the
/// UTF-8 connect key in the form from <see cref="VersionedKey"/>, and the
/// optional proof bytes behind it. A prefix longer than the data frames
/// as truncated connect data.
/// </summary>
public static class ConnectData {
	// Invalid UTF-8 is malformed connect data, not a mangled key: the
	// throwing decoder makes TryRead reject it rather than accept a
	// U+FFFD-substituted key.
	private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

	public static byte[] Write(string key, ReadOnlySpan<byte> proof = default) {
		int keyBytes = Encoding.UTF8.GetByteCount(key);
		// The prefix holds the byte count plus one, so 65535 key bytes would need 65536 and cannot
		// fit.
		if (keyBytes >= ushort.MaxValue)
			throw new ArgumentException("connect key too long", nameof(key));
		var buffer = new byte[2 + keyBytes + proof.Length];
		// Example: "abc" is 3 bytes and gets prefix 4. The empty key writes 0.
		BinaryPrimitives.WriteUInt16LittleEndian(buffer, keyBytes == 0 ? (ushort)0 : (ushort)(keyBytes + 1));
		Encoding.UTF8.GetBytes(key, buffer.AsSpan(2));
		proof.CopyTo(buffer.AsSpan(2 + keyBytes));
		return buffer;
	}

	/// <summary>
	/// Parse connect data into its key and the bytes behind it—an
	/// empty span when the data is the bare key. False on truncated or
	/// malformed frames; the proof borrows the callback's data buffer,
	/// so callers that keep it past the handler copy first.
	/// </summary>
	public static bool TryRead(ReadOnlySpan<byte> data, out string key, out ReadOnlySpan<byte> proof) {
		key = string.Empty;
		proof = default;
		if (data.Length < 2)
			return false;
		int prefix = BinaryPrimitives.ReadUInt16LittleEndian(data);
		// Prefixes 0 and 1 both read as the empty key.
		int keyBytes = prefix == 0 ? 0 : prefix - 1;
		if (data.Length < 2 + keyBytes)
			return false;
		// The strict decoder throws DecoderFallbackException, which derives from
		// ArgumentException.
		try {
			key = keyBytes == 0 ? string.Empty : StrictUtf8.GetString(data.Slice(2, keyBytes));
		}
		catch (ArgumentException) {
			return false;
		}

		proof = data[(2 + keyBytes)..];
		return true;
	}
}
