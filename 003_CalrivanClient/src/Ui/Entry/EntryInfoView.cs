using System.Collections.Generic;

namespace Calrivan.Client.Ui.Entry;

/// <summary>The entry panel's read model: the door, the
/// party's size and cap, the tiers on offer and the party
/// members. <see cref="DungeonId"/> is the dungeon to
/// enter.</summary>
public sealed record EntryInfoView(
    EntryDoorView Door,
    string DungeonId,
    int PartySize,
    int PartyCap,
    IReadOnlyList<EntryTierView> Tiers,
    IReadOnlyList<EntryMemberView> Members);
