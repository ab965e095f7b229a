using System.Text.Json;
using Obririx.Net;

namespace Calrivan.Protocol;

// ADR-0082: the character packet family (CharacterRequest/CharacterReply,
// PacketType 16/17). Token-pattern codes (ADR-0077), expect-counted reply
// list (ADR-0079 - the u8 count is a cap check before the allocation).

/// <summary>Client to home: list / create (name+appearance) / delete (code-confirmed by the lobby modal) / play.</summary>
public struct CharacterRequestPacket : IPacket<CharacterRequestPacket>
{
	public const int MaxSize = 66;
	public static PacketType Type => PacketType.CharacterRequest;
	public static int MaxBytes => MaxSize;
	public ushort Seq;
	public CharacterOp Op;       // only List/Create/Delete/Play are wire-valid; anything else throws
	public ulong CharacterId;    // delete / play
	public Appearance Look;      // create (Name round-trips on delete's confirm echo; server re-reads name from its own store)
	public int Write(Span<byte> dest)
	{
		var w = new WireWriter(dest);
		// The op rides in the shared intent header; each case below writes only its own op's
		// fields, and Read must consume them in this same order.
		IntentHeader.Write(ref w, Type, Seq, (byte)Op);
		switch (Op)
		{
			case CharacterOp.List: break;
			case CharacterOp.Create:
				// Appearance bytes go Build, Outfit, Skin, Hair, Freckles; CharacterSummary writes
				// and reads them in the same order.
				w.U8(Look.Build); w.U8(Look.Outfit); w.U8(Look.Skin); w.U8(Look.Hair); w.U8(Look.Freckles);
				Nickname.Write(ref w, Look.Name);
				break;
			case CharacterOp.Delete:
				w.U64(CharacterId);
				Nickname.Write(ref w, Look.Name); // the code-confirmed display name; server re-checks it against its own store
				break;
			case CharacterOp.Play:
				w.U64(CharacterId);
				break;
			// Read refuses any op outside these four as well, so both directions agree on the
			// valid set.
			default: throw new InvalidOperationException($"character op {Op}");
		}
		return w.Position;
	}
	public static CharacterRequestPacket Read(ref WireReader r, out bool nameOk)
	{
		var h = IntentHeader.Read(ref r, (byte)CharacterOp.Play, "character");
		// Look starts with an empty name, so List and Play requests carry a blank name rather than
		// null.
		var p = new CharacterRequestPacket { Seq = h.Seq, Op = (CharacterOp)h.Op, Look = new Appearance(0,0,0,0,0,"") };
		// Only Create and Delete carry a name, so the verdict stays true for List and Play.
		nameOk = true;
		switch (p.Op)
		{
			case CharacterOp.List: break;
			case CharacterOp.Create:
			{
				byte build = r.U8(), outfit = r.U8(), skin = r.U8(), hair = r.U8(), freckles = r.U8();
				// A name that fails normalization still parses; the verdict goes out through
				// nameOk so the caller chooses the refusal instead of the read throwing.
				nameOk = Nickname.TryNormalize(Nickname.ReadBytes(ref r), out var name);
				p.Look = new Appearance(build, outfit, skin, hair, freckles, name);
				break;
			}
			case CharacterOp.Delete:
			{
				p.CharacterId = r.U64();
				nameOk = Nickname.TryNormalize(Nickname.ReadBytes(ref r), out var name);
				// Delete keeps the zero appearance bytes; only the name is filled from the wire.
				p.Look = p.Look with { Name = name };
				break;
			}
			case CharacterOp.Play:
				p.CharacterId = r.U64();
				break;
			default: throw new FormatException("bad character op");
		}
		r.End("character request");
		return p;
	}
	/// <summary>The cardinal-rule entry: parses and drops the name verdict.</summary>
	public static CharacterRequestPacket Read(ref WireReader r) => Read(ref r, out _);
}

/// <summary>One persisted character as the lobby sees it.</summary>
public struct CharacterSummary : IWireItem<CharacterSummary>
{
	public ulong Id;
	public byte Level;
	public uint Place;          // travel's PlaceLookup.Id of the last-known waypoint (ADR-0085: label only, never login-spawn); 0 = pre-travel save, the client falls back to the level-1 power site
	public Appearance Look;
	public void Write(ref WireWriter w)
	{
		w.U64(Id);
		w.U8(Level);
		w.U32(Place);
		w.U8(Look.Build); w.U8(Look.Outfit); w.U8(Look.Skin); w.U8(Look.Hair); w.U8(Look.Freckles);
		Nickname.Write(ref w, Look.Name);
	}
	public static CharacterSummary Read(ref WireReader r)
	{
		ulong id = r.U64();
		byte level = r.U8();
		uint place = r.U32();
		byte build = r.U8(), outfit = r.U8(), skin = r.U8(), hair = r.U8(), freckles = r.U8();
		// Summary names are decoded without TryNormalize, so a list entry is shown as sent, never
		// refused.
		var name = Nickname.Decode(Nickname.ReadBytes(ref r));
		return new CharacterSummary { Id = id, Level = level, Place = place, Look = new Appearance(build, outfit, skin, hair, freckles, name) };
	}
}

/// <summary>Home to client: OK carries the list (Create/Delete echo it too - ADR-0082 Q3 locked; 0..4 entries); Code is a unit token otherwise.</summary>
public struct CharacterReplyPacket : IPacket<CharacterReplyPacket>
{
	public static PacketType Type => PacketType.CharacterReply;
	public static int MaxBytes => MaxSize;
	public const int MaxCharacters = 4;          // the home service's cap (ADR-0082 Q9 locked)
	/// <summary>
	/// Worked size: 8 id + 1 level + 4 place + 5 look = 18, which leaves 49 bytes for the name
	/// block.
	/// </summary>
	public const int MaxEntrySize = 67;          // id + level + place + five look bytes + name block
	public const int MaxSize = 322;
	public ushort Seq;
	public CharacterOp Op;
	public string Code;
	public CharacterSummary[] Characters; // empty when not OK
	public int Write(Span<byte> dest)
	{
		var w = new WireWriter(dest);
		// The header fields are written directly rather than through IntentHeader; Read starts at
		// Seq, since the type byte is consumed before it.
		w.U8((byte)Type);
		w.U16(Seq);
		w.U8((byte)Op);
		WireExt.Code(ref w, Code);
		// The cap passed here is the same MaxCharacters that Read enforces.
		w.List<CharacterSummary>(Characters, MaxCharacters);
		return w.Position;
	}
	public static CharacterReplyPacket Read(ref WireReader r)
	{
		var p = new CharacterReplyPacket
		{
			Seq = r.U16(),
			Op = (CharacterOp)r.U8(),
			Code = WireExt.Code(ref r),
		};
		p.Characters = r.List<CharacterSummary>(MaxCharacters, "character");
		r.End("character reply");
		return p;
	}
}
