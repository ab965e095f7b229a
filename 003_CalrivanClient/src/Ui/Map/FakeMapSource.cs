using System.Collections.Generic;

namespace Calrivan.Client.Ui.Map;

/// <summary>Deterministic no-server test double: tests set the state directly.</summary>
public sealed class FakeMapSource : IMapSource
{
    public uint ZoneId { get; set; }
    public int SelfX { get; set; }
    public int SelfY { get; set; }
    public string CaveKey { get; set; } = "";
    public IReadOnlyList<MapBody> Party => PartyList;
    public IReadOnlyList<MapBody> Monsters => MonsterList;
    /// <summary>
    /// Facing defaults to 2 unless a test sets it.
    /// </summary>
    public byte SelfFacing { get; set; } = 2;
    /// <summary>
    /// Party and Monsters expose these same lists, so edits show without Poll.
    /// </summary>
    public List<MapBody> PartyList { get; } = new();
    public List<MapBody> MonsterList { get; } = new();
    /// <summary>
    /// Unlike the network source, nothing is cleared here, so state persists across polls.
    /// </summary>
    public void Poll()
    { /* test double: tests set the state directly — nothing to read. */ }

    /// <summary>Ready by default; tests may clear it to act like a source that isn't ready yet.</summary>
    public bool Ready { get; set; } = true;
}
