namespace Calrivan.Client.Ui.Entry;

/// <summary>One party member shown at an entry: their
/// name, leader mark, whether it is the local player, the
/// client's read of whether they are in reach, and whether
/// they are locked out of the dungeon.</summary>
public sealed record EntryMemberView(
    string Name,
    bool Leader,
    bool IsSelf,
    bool InRange,
    bool LockedOut);
