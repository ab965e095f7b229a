using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>One delivered message (ADR-0089 Q4): the message id, the sender's
/// character id + display name, the phrase id and the clean text; the marks
/// are client-composed from the shared table.</summary>
public struct ChatMessagePacket : IPacket<ChatMessagePacket>
{
	/// <summary>
	/// 1 type + 4 id + 1 kind + 1 phrase + 5 entity varu + 8 id + 49 name block + 2 length + 600
	/// text = 671.
	/// </summary>
	public const int MaxSize = 671;
	public static PacketType Type => PacketType.ChatMessage;
	public static int MaxBytes => MaxSize;
	public uint MessageId;                 // home-minted, ascending per client connection (ADR-0089 Q13bis) - never reused
	public ChatKind Kind;
	public byte Phrase;                    // Phrase kind: the table id
	public uint Entity;                    // bubble anchor - session-scoped, display-only (ADR-0050)
	public ulong CharacterId;              // 0 reads as the world
	public string? Name;
	public string? Text;                   // clean user text; empty for mark-only lines (ADR-0089 Q2 user-part empty)

	public int Write(Span<byte> dest)
	{
		var w = new WireWriter(dest);
		w.U8((byte)Type);
		w.U32(MessageId);
		w.U8((byte)Kind);
		w.U8(Phrase);
		w.VarU(Entity);
		w.U64(CharacterId);
		Nickname.Write(ref w, Name ?? "");
		// The bound here is MaxCleanBytes, not MaxSendBytes, and MaxSize depends on it.
		ChatText.WriteText(ref w, Text ?? "", ChatText.MaxCleanBytes);
		return w.Position;
	}

	public static ChatMessagePacket Read(ref WireReader r)
	{
		// Read starts at the id; the type byte that Write puts first is consumed before Read runs.
		var p = new ChatMessagePacket { MessageId = r.U32() };
		byte kind = r.U8();
		// Kind bytes outside Say..System are refused, so the cast never yields an unnamed
		// ChatKind.
		if (kind is < (byte)ChatKind.Say or > (byte)ChatKind.System) throw new FormatException("bad chat kind");
		p.Kind = (ChatKind)kind;
		p.Phrase = r.U8();
		// Phrase 0 passes, so kinds without a phrase still parse with the sentinel.
		if (!ChatPhrases.IsValid(p.Phrase)) throw new FormatException("bad chat phrase");
		p.Entity = r.VarU();
		p.CharacterId = r.U64();
		p.Name = Nickname.Decode(Nickname.ReadBytes(ref r));
		p.Text = ChatText.ReadText(ref r, ChatText.MaxCleanBytes);
		r.End("chat message");
		return p;
	}
}
