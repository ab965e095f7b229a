namespace Calrivan.Client.Video.Model;

/// <summary>Facts of the graphics adapter the game renders on.</summary>
public sealed record GpuFacts(string AdapterName, string Vendor, AdapterKind Kind, bool SteamDeck);
