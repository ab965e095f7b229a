using System;
using System.Globalization;
using Calrivan.Protocol;

namespace Calrivan.Client.Net;

public static class Looks
{
  // The neutral body a character starts with until a choice is made:
  // wanderer outfit, average build, medium skin, brown hair, no mask.
  public static Appearance Neutral { get; } =
    new(1, 0, 1, 0, 0, "");

  // Display names for a packed look; an out-of-range index falls back to the number,
  // never an exception.
  public static string Describe(Appearance a) =>
    $"{Name(AppearanceTables.BuildNames, a.Build)},{Name(AppearanceTables.OutfitNames, a.Outfit)}," +
    $"{Name(AppearanceTables.SkinNames, a.Skin)},{Name(AppearanceTables.HairNames, a.Hair)}";

  /// <summary>
  /// A byte is never negative, so only the upper bound needs checking. Build 7 against three names
  /// gives "7", with invariant digits whatever the locale.
  /// </summary>
  private static string Name(string[] names, byte i) =>
    i < names.Length ? names[i] : i.ToString(CultureInfo.InvariantCulture);
}

// The appearance catalogue as data; a look packs indices into these tables.
public static class AppearanceTables
{
  public static readonly string[] BuildNames = ["lean", "average", "sturdy"];
  /// <summary>
  /// Same array instance as BuildNames, so a write through either shows in both.
  /// </summary>
  public static readonly string[] Builds = BuildNames;
  public static readonly string[] OutfitNames = ["wanderer", "warden"];

  // Body slot -> colour per outfit (index matches OutfitNames). A colour, not an image.
  public static readonly System.Collections.Generic.Dictionary<string, string>[] OutfitSlots =
  [
    new() { ["slot_top"] = "4f6a8f", ["slot_top_dark"] = "3d5272", ["slot_legs"] = "7b5236",
            ["slot_trim"] = "ddd0b0", ["slot_boots"] = "5a3e2b" },
    new() { ["slot_top"] = "a64a3a", ["slot_top_dark"] = "7e3428", ["slot_legs"] = "4e5444",
            ["slot_trim"] = "d8b04a", ["slot_boots"] = "3f3a36" }
  ];
  // Skin and hair tones by name, each with its colour at the same index.
  public static readonly string[] SkinNames = ["light", "medium", "deep"];
  public static readonly string[] SkinHex = ["e3b28c", "c08a62", "8a5a3c"];
  public static readonly string[] HairNames = ["brown", "black", "auburn", "blond", "ginger"];
  public static readonly string[] HairHex = ["5c3b25", "2e2620", "6b2c22", "c9a25e", "8a4a2a"];
}

// The client seam the look travels over: `TryGet`/`Send` are thin forwards onto the
// game client's appearance read and send.
public static class AppearanceSeam
{
  /// <summary>
  /// False both when the read fails and when it succeeds with indices failing IndicesValid. In the
  /// second case the out value still holds what the client returned.
  /// </summary>
  public static bool TryGet(Calrivan.ClientCore.GameClient client, uint id, out Calrivan.Protocol.Appearance appearance)
  {
    // Throws before any read, so a null client never reaches the forward.
    ArgumentNullException.ThrowIfNull(client);
    return client.TryAppearance(id, out appearance) && appearance.IndicesValid;
  }

  public static bool Send(Calrivan.ClientCore.GameClient client, Calrivan.Protocol.Appearance appearance)
  {
    ArgumentNullException.ThrowIfNull(client);
    return client.SendAppearance(appearance);
  }

  // Value-equal on the four body bytes.
  public static bool SameBody(Calrivan.Protocol.Appearance a, Calrivan.Protocol.Appearance b) =>
    a.Build == b.Build && a.Outfit == b.Outfit && a.Skin == b.Skin && a.Hair == b.Hair;
}
