/*
 * Picks a preset tier and a short reason from GPU facts: the Steam Deck flag or a known
 * adapter-name fragment comes first, then adapter kind and vendor words.
 */
using System.Linq;

namespace Calrivan.Client.Video.Model;

/// <summary>The preset a renderer's adapter earns, or null when the report
/// teaches nothing.</summary>
public static class PresetDetect
{
    public static PresetTier? For(GpuFacts g)
        => g.Kind is AdapterKind.Cpu ? null : Pick(g).Tier;

    public static string Reason(GpuFacts g) => Pick(g).Why;

    private static readonly string[] DeckNames = ["custom gpu 0405", "vangogh", "sephiroth"];

    private static (PresetTier Tier, string Why) Pick(GpuFacts g)
    {
        var name = g.AdapterName.ToLowerInvariant();
        var vendor = g.Vendor.ToLowerInvariant();
        // Both strings are lower-cased, so these ordinal checks and Has ignore case.
        if (g.SteamDeck || DeckNames.Any(d => name.Contains(d, System.StringComparison.Ordinal)))
            return (PresetTier.Handheld, "Steam Deck");
        switch (g.Kind)
        {
            // Guarded cases are tried first: an integrated adapter with "apple" gets High, with
            // "intel" Low, and any other Medium.
            case AdapterKind.Integrated when Has(name, vendor, "apple"):
                return (PresetTier.High, "Apple GPU");
            case AdapterKind.Integrated when Has(name, vendor, "intel"):
                return (PresetTier.Low, "Intel integrated GPU");
            case AdapterKind.Integrated:
                return (PresetTier.Medium, "integrated GPU");
            case AdapterKind.Discrete:
                return (PresetTier.High, "discrete GPU");
            // Cpu lands here too, so Reason reports "unknown renderer" where For returns null.
            default:
                return (PresetTier.Low, "unknown renderer");
        }
    }

    private static bool Has(string name, string vendor, string word)
        => name.Contains(word, System.StringComparison.Ordinal)
        || vendor.Contains(word, System.StringComparison.Ordinal);
}
