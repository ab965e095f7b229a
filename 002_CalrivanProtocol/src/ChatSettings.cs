using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>One block-list entry. Names travel (ADR-0086); nothing else about
/// the blocked player is mirrored to clients.</summary>
public readonly record struct BlockedName(ulong CharacterId, string Name);

/// <summary>Home to client: the tab memory plus the player's own block list
/// in ascending character id order (ADR-0089 Q14).</summary>
public struct ChatSettingsPacket : IPacket<ChatSettingsPacket>
{
	public static PacketType Type => PacketType.ChatSettings;
	public static int MaxBytes => MaxSize;

	public const int MaxBlocked = 100; // = ChatStore.MaxBlocked, the same number (ADR-0089 Q16)
	// The exact worst-case length: u8 type + u8 tab + u8 count + 100 × (u64 id +
	// name block).
	public const int MaxSize = 5703;

	public ChatTab Tab;
	public BlockedName[]? Blocked;

	public int Write(Span<byte> dest)
	{
		// A null list is sent as an empty one.
		var list = Blocked ?? [];
		// The cap keeps the count within its u8 and matches the reader's limit, so Write refuses
		// what Read would.
		if (list.Length > MaxBlocked) throw new ArgumentOutOfRangeException(nameof(Blocked), "block list over the cap");
		var w = new WireWriter(dest);
		w.U8((byte)Type);
		w.U8((byte)Tab);
		w.U8((byte)list.Length);
		// Entries go out in the caller's order; Write does not sort, and Read requires ascending
		// ids.
		foreach (var b in list)
		{
			w.U64(b.CharacterId);
			// A null name is written as empty.
			Nickname.Write(ref w, b.Name ?? "");
		}
		return w.Position;
	}

	public static ChatSettingsPacket Read(ref WireReader r)
	{
		byte tab = r.U8();
		// Tab bytes above Group are refused.
		if (tab > (byte)ChatTab.Group) throw new FormatException("bad chat tab");
		int n = r.U8();
		if (n > MaxBlocked) throw new FormatException("block list too long");
		var list = new BlockedName[n];
		// prev starts at 0 and the test is strict, so id 0 and duplicate ids are refused along
		// with out-of-order ones.
		ulong prev = 0;
		for (int i = 0; i < n; i++)
		{
			ulong id = r.U64();
			if (id <= prev) throw new FormatException("block list not ascending");
			prev = id;
			list[i] = new BlockedName(id, Nickname.Decode(Nickname.ReadBytes(ref r)));
		}
		r.End("chat settings");
		return new ChatSettingsPacket { Tab = (ChatTab)tab, Blocked = list };
	}
}
