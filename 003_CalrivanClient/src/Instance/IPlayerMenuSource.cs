namespace Calrivan.Client.Instance;

using Calrivan.Client.Ui.Party;

/// <summary>The player menu's view of the world: who is near, and the actions on them.</summary>
public interface IPlayerMenuSource
{
    uint Nearest(int reachMm);
    bool Within(uint entity, int maxMm);
    string NameOf(uint entity);
    bool InOwnParty(uint entity);
    void Trade(uint entity);
    void Invite(uint entity);
    /// <summary>
    /// Whisper takes a name, while the other actions take an entity id.
    /// </summary>
    void Whisper(string name);
    void Inspect(uint entity, string name);
    InspectView Inspected { get; }
    void ClearInspect();
    void Poll();
}
