using System.IO;
using System.Runtime.CompilerServices;
using Calrivan.Client.DevPanel;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Net.Views.Dungeon;
using Calrivan.Client.Settings.KeyInput;
using Calrivan.Client.Settings.Store;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.Update;
using Calrivan.Client.Video;
using Calrivan.Client.World;
using Calrivan.ClientCore;
using Calrivan.ClientCore.Update;

namespace Calrivan.Client.Game;

/// The game's product wiring. This is the seam between a generic shell host
/// and the game product. Each hook publishes the product's answer where a
/// foundation consumer reads it, so the foundations never name a product type.
internal static class FoundationHooks
{
    /// <summary>
    /// The runtime calls this once when the module loads, before any other code in this assembly
    /// runs, so every registry below is filled before the shell reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        // Method groups are stored, not called here. Update hand-off, argument building and preset
        // detection run only when the shell invokes them.
        ShellBoot.Register(new ShellBoot
        {
            HandOff = UpdateApply.TryRun,
            ExportedArguments = ExportedArguments,
            DetectPreset = VideoDetect.Preset,
        });
        KeyCatalog.Register(GameKeys.Catalog);
        SettingsSections.Register(GameSettings.Sections());
        SettingsWindowParts.Register(GameSettingsPages.Parts);
        DevPanelTabs.Register(
        [
            () => new ServerStatsTab(),
            () => new LightingTab(),
            () => new DungeonTab(),
            () => new CreaturesTab(),
            () => new PlayerSwayTab(),
        ]);
        Emblems();
    }

    /// The window title's glyph per window.
    private static void Emblems()
    {
        // Windows sharing a glyph are grouped into one loop; adding a name to an array gives that
        // window the group's glyph.
        foreach (var name in new[] { "InventoryWindow", "BankWindow" })
        {
            UiSkin.SetEmblem(name, SkinGlyph.Sack);
        }

        UiSkin.SetEmblem("QuestLogWindow", SkinGlyph.Quest);
        foreach (var name in new[] { "TalentsWindow", "RecordsBoardWindow" })
        {
            UiSkin.SetEmblem(name, SkinGlyph.Star);
        }

        foreach (var name in new[] { "VendorWindow", "TradeWindow" })
        {
            UiSkin.SetEmblem(name, SkinGlyph.Coin);
        }

        foreach (var name in new[] { "WorkWindow", "RendererWindow", "RecipeBook" })
        {
            UiSkin.SetEmblem(name, SkinGlyph.Hammer);
        }

        UiSkin.SetEmblem("RuneBenchWindow", SkinGlyph.Bolt);
        UiSkin.SetEmblem("FishLogWindow", SkinGlyph.Leaf);
        UiSkin.SetEmblem("BoardWindow", SkinGlyph.Scroll);
        UiSkin.SetEmblem("PartyWindow", SkinGlyph.Hearth);
        UiSkin.SetEmblem("AdminWindow", SkinGlyph.Key);
    }

    /// The game product's exported-server arguments: the built zone is
    /// exported content, so any exported arguments carry it; the build's
    /// `server.cfg` then configures the exported server. Prepended ahead of the
    /// user's own arguments.
    private static string[] ExportedArguments(string[] userArgs)
    {
        // Read on each call, so the paths follow the build folder current when the arguments are
        // built, not when the hooks were registered.
        var folder = UpdateApply.BuildFolder;
        // Path.Combine keeps the forward slashes as written and does not rewrite them to the
        // platform separator.
        userArgs = PlayedWorld.WithZone(userArgs, Path.Combine(folder, "data/zones/well_shaft.json"));
        return ServerFile.Prepend(userArgs, Path.Combine(folder, "server.cfg"));
    }
}
