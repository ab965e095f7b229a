using System;
using System.Collections.Generic;
using Calrivan.Protocol;

namespace Calrivan.Client.Net;

/// <summary>
/// The player's side of the connection: characters, party, bag, equipment and sheet as the server last sent
/// them, and the verbs that ask the server to change them.
/// </summary>
public interface IPlayerSession
{
    /// <summary>
    /// Each verb below returns a ushort, the same type as the sequence number that Rejected
    /// reports, so a refusal can be matched to the request that caused it.
    /// </summary>
    public IReadOnlyList<CharacterSlotModel> Characters { get; }

    public PartyModel Party { get; }

    public PartyModel PendingInvite { get; }

    public ReadyCheckModel ReadyCheck { get; }

    public IReadOnlyList<ItemSlotModel> Bag { get; }

    public IReadOnlyList<ItemSlotModel> Equipment { get; }

    /// <summary>
    /// Nullable, so read it only after checking that a sheet is there.
    /// </summary>
    public CharacterSheetModel? Sheet { get; }

    /// <summary>The dungeon instance the player is in, or null on the surface.</summary>
    public uint? InstanceDungeon { get; }

    /// <summary>Names which model changed.</summary>
    public event Action<SessionModel> Changed;

    public event Action<LootToastModel> LootGranted;

    /// <summary>The packet type, its sequence number and the server's reason.</summary>
    public event Action<PacketType, ushort, string> Rejected;

    public ushort RequestCharacters();

    public ushort CreateCharacter(Appearance look);

    /// <summary>
    /// typedName is passed beside the id, so the name the player typed travels with the request.
    /// </summary>
    public ushort DeleteCharacter(ulong id, string typedName);

    public ushort PlayCharacter(ulong id);

    /// <summary>
    /// Trailing arguments default to 0, so an op that needs one must be given it.
    /// </summary>
    public ushort SendParty(PartyOp op, uint entity = 0, ulong characterId = 0);

    public ushort SendEntry(EntryOp op, uint door = 0, int tier = 0, bool accept = false);

    public ushort SendItem(ItemOp op, int from = 0, int to = 0, int count = 0, long itemId = 0);

    public ushort SendLoot(LootOp op, uint pile = 0, long itemId = 0, ulong toCharacter = 0);
}
