namespace Calrivan.Client.Ui.Descent.Model;

/// <summary>One stock slot as the plate shows it. It holds the modifier's id, the Ash owed, whether the slot is
/// sold, and whether the current Ash covers the price.</summary>
public sealed record CampOfferView(int Index, string Modifier, int Price, bool Sold, bool Affordable)
{
    /// <summary>Whether pressing this card's button would send a buy: something here to take, Ash enough to take
    /// it.</summary>
    public bool CanBuy => Modifier != null && !Sold && Affordable;
}
