using System.Text;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>ADR-0089: the quick-chat phrase table. Ids are stable wire
/// references - append only, never reorder. Slot 0 is the no-phrase sentinel;
/// the count is the settings client's bound too.</summary>
public static class ChatPhrases
{
	/// <summary>Valid ids: 1..Count.</summary>
	public static int Count => English.Length - 1;
	/// <summary>
	/// Id 0 also passes as the no-phrase sentinel, so valid wire values run 0..Count, which is 0..8
	/// with this table.
	/// </summary>
	public static bool IsValid(byte id) => id <= Count;
	/// <summary>The thin slice's one language (ADR-0089). Never persisted; i18n keys, not raw text, when languages land.</summary>
	public static readonly string[] English =
	{
		"", "Hello!", "Thanks!", "Help!", "Follow me.",
		"Wait for me.", "Ready.", "On my way.", "Good fight!",
	};
}

/// <summary>ADR-0089: the sole human-text seam. The local gate runs the
/// identical clean, so a server that accepts can never reject and a client
/// that accepts can never be bounced.</summary>
public static class ChatText
{
	/// <summary>
	/// The TooLong display line quotes 200, so keep the two in step.
	/// </summary>
	public const int MaxChars = 200; // chars = Unicode scalar values, the ADR-0086 nickname precedent
	public const int MaxSendBytes = 1024; // ChatSend Text block - the bound the network reader on both sides enforces and the local gate protects (ADR-0068)
	/// <summary>
	/// ChatMessagePacket.MaxSize is built on this bound.
	/// </summary>
	public const int MaxCleanBytes = 600; // ChatMessage Text block
	public const int SayRangeMm = 30_000;

	/// <summary>
	/// throwOnInvalidBytes makes malformed sequences throw instead of becoming replacement
	/// characters.
	/// </summary>
	private static readonly Encoding Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

	/// <summary>A length-prefixed message text: empty is legal on the wire (a
	/// mark-only line's user text part). Throws if the caller's precheck let
	/// an over-bound text through - the ADR-0086 single-throw-form rule.</summary>
	internal static void WriteText(ref WireWriter w, string text, int max)
	{
		// The byte count is taken first so the u16 prefix can precede the body; the bounds passed
		// here (1024, 600) keep the ushort cast exact.
		int bytes = Encoding.UTF8.GetByteCount(text);
		if (bytes > max) throw new ArgumentOutOfRangeException(nameof(text), "chat text over the wire bound");
		w.U16((ushort)bytes);
		// Empty text writes only the zero prefix.
		if (bytes > 0) w.Position += Encoding.UTF8.GetBytes(text.AsSpan(), w.Free);
	}

	internal static string ReadText(ref WireReader r, int max)
	{
		int n = r.U16();
		// The bound is checked before the bytes are taken, so an oversized prefix fails without
		// reading the body.
		if (n > max) throw new FormatException("chat text too long");
		return Decode(r.Bytes(n));
	}

	/// <summary>The decode choke point (ADR-0068). Empty is legal; invalid UTF-8 throws.</summary>
	public static string Decode(ReadOnlySpan<byte> utf8)
	{
		if (utf8.IsEmpty) return string.Empty;
		// The strict decoder fails with an ArgumentException, which is rethrown as FormatException
		// so wire readers see one error type for malformed input.
		try { return Strict.GetString(utf8); }
		catch (ArgumentException) { throw new FormatException("chat text is not valid UTF-8"); }
	}

	/// <summary>NFC + control and bidi-control strip + outer trim (ADR-0089 Q2/Q7).
	/// Runs on send AND display; whitespace inside the middle is kept.</summary>
	public static string Clean(string raw)
	{
		if (raw.Length == 0) return raw;
		var nfc = Nickname.ComposeLatin(raw);
		var sb = new StringBuilder(nfc.Length);
		// char.IsControl also covers tab and newline, so line breaks inside a message are removed
		// rather than kept.
		foreach (char c in nfc)
			if (!char.IsControl(c) && !IsBidiControl(c)) sb.Append(c);
		return sb.ToString().Trim();
	}

	/// <summary>The shared gate reason for a cleaned text, null when it may go
	/// (ADR-0089 Q10): the codes both the client and the server run.</summary>
	public static string? Check(string clean)
		=> clean.Length == 0 ? ChatCodes.Empty : clean.Length > MaxChars ? ChatCodes.TooLong : null;

	/// <summary>The bidi embedding / override / isolate / mark controls an
	/// admin-log reader must not have rearranged.</summary>
	public static bool IsBidiControl(char c) => c
		is >= '\u202A' and <= '\u202E'   // LRE/RLE/PDF/LRO/RLO
		or >= '\u2066' and <= '\u2069'   // LRI/RLI/FSI/PDI
		or '\u200E' or '\u200F' or '\u061C';
}

/// <summary>ADR-0089: chat refusal unit tokens. Stable identifiers, never
/// renamed; one <c>TextCatalog</c> key each on the 4A i18n graduation pass,
/// exactly the ADR-0079 convention.</summary>
public static class ChatCodes
{
	/// <summary>
	/// These strings are wire values; Line maps each one, and any unmapped code falls back to
	/// "Message not sent."
	/// </summary>
	public const string Rate = "chat.rate";
	public const string Empty = "chat.empty";
	public const string TooLong = "chat.too-long";
	public const string NoParty = "chat.no-party";
	public const string NotOnline = "chat.not-online";
	public const string Muted = "chat.muted";
	public const string BadPhrase = "chat.bad-phrase";
	/// <summary>
	/// Its display line quotes 100, the same cap as ChatSettingsPacket.MaxBlocked.
	/// </summary>
	public const string BlockFull = "chat.block-full";
	public const string BadTarget = "chat.bad-target";
	public const string InviteUnknown = "chat.invite-unknown";
	public const string InviteNone = "chat.invite-none";

	/// <summary>The display line for a refusal code; an unknown code gets a
	/// generic line.</summary>
	public static string Line(string code) => code switch
	{
		Rate => "Slow down: you are sending messages too fast.",
		Empty => "Nothing to send.",
		TooLong => "That message is too long (200 characters at most).",
		NoParty => "You are not in a party.",
		NotOnline => "That player is not online.",
		Muted => "You cannot chat right now.",
		BadPhrase => "Unknown quick-chat phrase.",
		BlockFull => "Your block list is full (100 players).",
		BadTarget => "You cannot block that player.",
		InviteUnknown => "No player by that name is near enough to invite.",
		InviteNone => "No player is near enough to invite.",
		_ => "Message not sent.",
	};
}

/// <summary>Client to home: everything the player types and every participation
/// toggle (ADR-0089).</summary>
public struct ChatSendPacket : IPacket<ChatSendPacket>
{
	/// <summary>
	/// 1 phrase + 8 id + 49 name block + 2 length + 1024 text = 1084; the remaining 4 bytes cover
	/// the intent header.
	/// </summary>
	public const int MaxSize = 1088;
	public static PacketType Type => PacketType.ChatSend;
	public static int MaxBytes => MaxSize;
	public ushort Seq;
	public ChatOp Op;
	public byte Phrase;                    // the shared table's id, 0 no-phrase sentinel
	public ulong CharacterId;              // Mute / BlockAdd
	public string? Name;                   // names travel the wire (ADR-0086): a picked character's display name
	public string? Text;                   // empty legal

	public int Write(Span<byte> dest)
	{
		var w = new WireWriter(dest);
		IntentHeader.Write(ref w, Type, Seq, (byte)Op);
		// Every op writes the same fields in the same order; fields an op does not use go as zero
		// or empty.
		w.U8(Phrase);
		w.U64(CharacterId);
		// Null name and text are sent as empty.
		Nickname.Write(ref w, Name ?? "");
		ChatText.WriteText(ref w, Text ?? "", ChatText.MaxSendBytes);
		return w.Position;
	}

	public static ChatSendPacket Read(ref WireReader r)
	{
		var h = IntentHeader.Read(ref r, (byte)ChatOp.MuteClear, "chat");
		var p = new ChatSendPacket
		{
			Seq = h.Seq,
			Op = (ChatOp)h.Op,
			Phrase = r.U8(),
			CharacterId = r.U64(),
		};
		// The name gets only the strict UTF-8 decode here; no nickname normalization runs on it.
		p.Name = ChatText.Decode(Nickname.ReadBytes(ref r));
		// This is the raw typed text, bounded at 1024 bytes; cleaning is a separate step.
		p.Text = ChatText.ReadText(ref r, ChatText.MaxSendBytes);
		r.End("chat send");
		return p;
	}
}
