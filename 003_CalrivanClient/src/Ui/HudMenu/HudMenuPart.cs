/*
 * Builds the bottom-right hub row of menu buttons plus the level badge on their own canvas layer,
 * and repositions the row every frame. Attach does nothing unless the game is being played and
 * both window hotkeys and a localizer are available. Otherwise it creates the layer, a full-rect
 * holder whose per-frame callback is Tick, the badge and the row, then provides itself to the
 * context. Button presses go through Run and key labels through KeyLabel. Detach frees the layer
 * and clears the references.
 */
using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Character;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Ui.HudMenu;

/// <summary>The hub/menu row in the bottom-right corner, plus the level badge.</summary>
public sealed class HudMenuPart : ILaunchPart
{
    /// <summary>
    /// This is not a window hotkey: Run sends it to the pause menu, and KeyLabel shows the cancel
    /// binding for it.
    /// </summary>
    public const string MenuAction = "hudmenu.menu";

    private CanvasLayer? _canvas;
    private ClientContext? _context;
    /// <summary>
    /// Stores the device used for the last label refresh, so Tick can notice a switch.
    /// </summary>
    private bool _pad;
    private const float StackGap = 8f;

    public string Id => "ui.hudmenu";
    public int Order => 949;
    public HudMenuRow? Row { get; private set; }
    public LevelBadge? Level { get; private set; }
    public Ui.Character.ICharacterSource? Source { get; set; }

    public void Attach(ClientContext context)
    {
        if (!context.Played
            || context.Service<WindowHotkeys>() is not { } keys
            || context.Service<Localization.Contracts.ILocalizer>() is not { } text)
        {
            return;
        }
        _context = context;
        // Uses a networked character source when a NetSimHost service exists, otherwise a fake
        // one.
        Source = context.Service<Net.NetSimHost>() is { } host
            ? new NetCharacterSource(host) : new FakeCharacterSource();
        _canvas = new CanvasLayer { Name = "HudMenu", Layer = 50 };
        var holder = new HudMenuHolder(Tick)
        {
            Name = "HudMenuHolder", MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _canvas.AddChild(holder);

        // The XP bar runs under the quick slots, as wide as their row.
        Level = new LevelBadge(() => Source?.Stats, text.Get,
            QuickUse.QuickSlotBar.Well * QuickUse.QuickSlotSet.Count + QuickUse.QuickSlotBar.Gap * (QuickUse.QuickSlotSet.Count - 1));
        // The badge width is n quick-slot wells plus the n - 1 gaps between them, so it matches
        // that row.
        holder.AddChild(Level);

        // The row calls back into Run and KeyLabel by action id; entries with an empty action id,
        // such as Skills, become disabled buttons.
        Row = new HudMenuRow(Entries(text), id => Run(id, keys), id => KeyLabel(context.Keys, id));
        Row.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        // Anchored bottom-right and growing toward the top-left, so the negative offsets set in
        // Tick move it in from the corner.
        Row.GrowHorizontal = Control.GrowDirection.Begin;
        Row.GrowVertical = Control.GrowDirection.Begin;
        holder.AddChild(Row);

        context.ScreenRoot.AddChild(_canvas);
        context.Provide(this);
    }

    /// <summary>The whole menu, in filigree-row order. Each line names what the
    /// button does in a couple of words.</summary>
    private static HudMenuEntry[] Entries(Localization.Contracts.ILocalizer t) =>
    [
        // The bag, drawn as a stitched pouch: cord loop above, flat body.
        new("Bag", ActionIds.InterfaceInventory,
            "M8 9V7c0-2.2 1.8-4 4-4s4 1.8 4 4v2M5 9h14l-1 11H6z",
            t.Get("ui.inventory.title"), t.Get("ui.hudmenu.bag")),
        new("Character", ActionIds.InterfaceCharacter,
            "O12 7.5 3.5 M5 20c1-4 4-6 7-6s6 2 7 6",
            t.Get("ui.character.title"), t.Get("ui.hudmenu.character")),
        // A sapling: trunk, forking branches, three crown leaves.
        new("Talents", ActionIds.InterfaceTalents,
            "M12 21v-8M12 13L7.5 8.5M12 13l4.5-4.5M12 13V6 " +
            "O6.5 7.5 2 O17.5 7.5 2 O12 4 2",
            t.Get("ui.hudmenu.talents"), t.Get("ui.hudmenu.talents_line")),
        // A scroll: rolled top and bottom, two text lines.
        new("Quests", ActionIds.InterfaceQuests,
            "M8 4h10v13c0 1.7 1.3 3 3 3H9c-1.7 0-3-1.3-3-3V6C6 4.9 5.1 4 4 4h4M10 9h5M10 13h5",
            t.Get("ui.quests.title"), t.Get("ui.hudmenu.quests")),
        new("Skills", "", "M13 4l7 7-3 3-7-7zM11.5 8.5L4 16l4 4 7.5-7.5",
            t.Get("ui.hudmenu.skills"), t.Get("ui.hudmenu.skills_soon")),
        new("Runes", ActionIds.InterfaceRuneBench,
            "M12 3l8 5v8l-8 5-8-5V8zM12 8v8M9 10l3 2 3-2",
            t.Get("ui.runes.menu"), t.Get("ui.hudmenu.runes")),
        new("Social", ActionIds.InterfaceParty,
            "O9 8 3 M3 19c.8-3.2 3.2-5 6-5s5.2 1.8 6 5 O17 9 2.5 " +
            "M16.5 14c2.3 0 4 1.5 4.5 4",
            t.Get("ui.hudmenu.social"), t.Get("ui.hudmenu.social_line")),
        new("Menu", MenuAction, "M5 7h14M5 12h14M5 17h14",
            t.Get("ui.hudmenu.menu"), t.Get("ui.hudmenu.menu_line")),
    ];

    private bool Run(string id, WindowHotkeys keys)
    {
        // Every id except the menu one goes to the window hotkeys; the menu press returns false if
        // no pause menu service exists.
        if (id != MenuAction) { return keys.Invoke(id); }
        if (_context?.Service<UiShell.Menus.PauseMenu>() is not { } menu) { return false; }
        menu.Open();
        return true;
    }

    /// <summary>Unbound hotkeys show "".</summary>
    private static string KeyLabel(Settings.Contracts.IKeyMappingRegistry keys, string id) =>
        keys.KeyDisplayName(id == MenuAction ? ActionIds.GeneralCancel : id) switch
            { "Escape" => "Esc", "None" => "", var s => s };

    /// <summary>Per-frame: swap key glyphs on the last-active device, and stack
    /// above the minimap/chat only while they overlap us.</summary>
    private void Tick()
    {
        if (Row is null || _context is null) { return; }
        bool pad = ActiveInputTracker.Last == Settings.Contracts.InputDevice.Gamepad;
        // Rebuilds labels on a device switch and also every 30th frame, so they are refreshed
        // periodically even while the device stays the same.
        if (pad != _pad || Engine.GetProcessFrames() % 30 == 0) { Row.Refresh(pad); }
        _pad = pad;

        Hud.HudDock.ShrinkCorner(Row, true, false);
        float vp = Row.GetViewportRect().Size.Y;

        // Hub stacks at the bottom edge.
        var mine = Row.GetGlobalRect();
        // bottomDemand is the distance from the viewport bottom to the row's bottom edge; each
        // overlapping neighbour can only raise it.
        float bottomDemand = Hud.HudDock.CornerBottom(mine, 12f);

        if (_context.Service<MinimapPart>()?.Map is { } map
            && map.IsVisibleInTree() && map.Settings.Corner == Calrivan.Client.Game.MinimapCorner.BottomRight)
        {
            // Example: with a viewport 1080 tall and the minimap stack top at 800, this gives 1080
            // - 800 + 8 = 288 px.
            bottomDemand = Mathf.Max(bottomDemand, vp - map.StackRect.Position.Y + StackGap);
        }

        // Chat only counts when it overlaps the row horizontally; vertical position is not
        // checked.
        if (_context.Service<Ui.Chat.ChatPart>()?.Box is { } chat
            && chat.IsVisibleInTree() && Meets(mine, chat.GetGlobalRect()))
        {
            bottomDemand = Mathf.Max(bottomDemand, vp - chat.GetGlobalRect().Position.Y + StackGap);
        }

        Row.OffsetRight = -12f;
        Row.OffsetBottom = -bottomDemand;
    }

    /// <summary>
    /// Checks horizontal overlap with an 8 px margin on both sides. A row spanning x 1500 to 1900
    /// meets a box ending at 1495, since 1500 &lt; 1503.
    /// </summary>
    private static bool Meets(Rect2 a, Rect2 b) =>
        a.Position.X < b.End.X + StackGap && a.End.X > b.Position.X - StackGap;

    public void Detach()
    {
        // Skips freeing when the layer is already gone; the holder is its child, so it and its
        // Tick go with it.
        if (_canvas is { } c && GodotObject.IsInstanceValid(c)) { c.QueueFree(); }
        _canvas = null; Row = null; Level = null; _context = null;
    }
}

/// <summary>Anchors onto the canvas, so its rect is the viewport.</summary>
public partial class HudMenuHolder(System.Action tick) : Control
{
    /// <summary>
    /// Parameterless constructor; an instance made this way ticks nothing.
    /// </summary>
    public HudMenuHolder() : this(() => { }) { }

    /// <summary>
    /// Runs the callback given at construction once per processed frame.
    /// </summary>
    public override void _Process(double delta) => tick();
}
