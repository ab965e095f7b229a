namespace Calrivan.Client.Ui.Descent;

/// <summary>
/// What the camp screen can send. A seam so the sender is tested without a connection.
/// </summary>
public interface ICampActions
{
    /// <summary>
    /// None of these returns anything, so a caller cannot tell from the call whether it went out.
    /// </summary>
    void Buy(int offer, int slot);
    void Reroll();
    void ChipIn(int pot, int embers);
}
