namespace Calrivan.Client.Perf;

using System;
using System.Diagnostics;
using System.Linq;
using Godot;
using Calrivan.Client.World;
using Calrivan.World;

/// <summary>The live hitch probe: per-model decode times and the open and close
/// cost of the four modals, so the actual hitch can be pinned to a subsystem.</summary>
public partial class HitchProbe : Node
{
    /// <summary>
    /// Sorted ordinally, so the list reads the same on every culture.
    /// </summary>
    public string Species() => string.Join(",",
        HgContent.Shipped.All<Calrivan.World.Ports.MonsterSpeciesDef>("monsters").Select(s => s.Id).OrderBy(s => s, StringComparer.Ordinal));

    /// <summary>Decode time of every monster model in milliseconds:
    /// "name=9 name=…". Tells which model is the slow one.</summary>
    public string DecodeTimes() => string.Join(" ",
        Net.Views.MonsterViews.Models().Select(m =>
        {
            // Only the decode is timed. Freeing the root comes after the reading, and a null root
            // is skipped.
            var t = Stopwatch.StartNew();
            Node? root = CozyKit.Decode(CozyKit.GlbFile(m));
            double ms = t.Elapsed.TotalMilliseconds;
            root?.Free();
            // Whole milliseconds in invariant culture, so 9.6 ms prints as name=10.
            return FormattableString.Invariant($"{m}={ms:0}");
        }));

    /// <summary>Opens one modal — "bag", "character", "map", "talents" — and
    /// returns the milliseconds the synchronous step took, the hitch the
    /// player feels. An unknown name or a missing part costs nothing.</summary>
    public double Open(Node shell, string which)
    {
        // Throws InvalidCastException when shell is not a ClientShell.
        var services = ((Shell.Runtime.ClientShell)shell).Context;
        // The service lookups fall inside the timed span and count toward the result.
        var sw = Stopwatch.StartNew();
        switch (which)
        {
            case "bag": services.Service<Ui.Inventory.InventoryPart>()?.Toggle();
                break;
            case "character": services.Service<Ui.Inventory.InventoryPart>()?.ToggleCharacter();
                break;
            case "map": services.Service<Ui.Map.RegionMapPart>()?.Open();
                break;
            case "talents": services.Service<Ui.Talents.TalentsPart>()?.Open();
                break;
        }
        return sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>Closes a modal and returns the milliseconds it took, on the
    /// same axis as Open. Bag and character share the inventory window; it is
    /// toggled only while it is open.</summary>
    public double Close(Node shell, string which)
    {
        var services = ((Shell.Runtime.ClientShell)shell).Context;
        var sw = Stopwatch.StartNew();
        switch (which)
        {
            case "bag":
            case "character":
                // Toggle on a closed window would open it, so it runs only when the frame is open.
                if (services.Service<Ui.Inventory.InventoryPart>() is { } inventory
                    && inventory.Window?.Frame is { IsOpen: true })
                    inventory.Toggle();
                break;
            case "map":
                services.Service<Ui.Map.RegionMapPart>()?.Close();
                break;
            case "talents":
                services.Service<Ui.Talents.TalentsPart>()?.Close();
                break;
        }
        return sw.Elapsed.TotalMilliseconds;
    }
}
