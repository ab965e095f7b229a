namespace Calrivan.Client.Ui.Dialogue;

/// <summary>
/// What the dialogue window can <em>do</em>. The renderer test mocks this; the bridge is the one implementation.
/// </summary>
public interface IDialogueSink
{
    /// <summary>Picks line <paramref name="index"/>. False if there is nothing to send on.</summary>
    bool Choose(int index);

    /// <summary>The player walked away.</summary>
    bool Close();

    /// <summary>Asks for the vendor of the NPC the window is talking to.</summary>
    bool OpenVendor(uint npc);

    /// <summary>Asks for the bank of the NPC the window is talking to.</summary>
    bool OpenBank(uint npc);
}
