/*
 * Builds the game's fixed catalogue of input actions and hands it to a key-mapping registry. Each
 * action is written as one row through the M helper: id, group id, name, description, a default
 * binding, a second binding, a gamepad default and whether it may be rebound. The small helpers K,
 * CtrlShift, Mouse, Pad and Stick wrap InputBinding.Of so each row stays short. PlatformDefaults
 * holds per-platform overrides of the default binding, which MappingsFor applies by copying only
 * the affected rows. RegisterInto is the entry point: it registers every group first, then the
 * platform-adjusted mappings in list order. Static initializers run in textual order, so None must
 * stay declared above Mappings; otherwise the rows would read it before its initializer has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.KeyInput;

/// <summary>
/// The action ids the game registers out of the box. The algorithm that pairs settings with
/// these mappings lives in <c>Calrivan.ClientCore</c>; this file is the game saying which actions
/// exist, what they are called, and which action is bound to which key by default.
/// </summary>
public static class BuiltInKeyMappings
{
    /// <summary>
    /// The platform name Godot reports on macOS.
    /// </summary>
    public const string MacOsName = "macOS";

    /// <summary>
    /// The four group ids here are the only group strings used by the rows in Mappings, so every
    /// mapping lands in a registered group. The list order is also the order RegisterInto registers
    /// them, which makes it the order the groups are handed to the registry.
    /// </summary>
    public static readonly IReadOnlyList<KeyGroup> Groups =
    [
        new("general", "General"),
        new("movement", "Movement"),
        new("combat", "Combat"),
        new("interface", "Interface"),
    ];

    // The binding for a device on which an action has no default.
    private static readonly InputBinding None = InputBinding.NoKey;

    // A key that takes no modifier and no particular key location.
    private static InputBinding K(Key key) => InputBinding.Of(key);

    // A key held together with Control and Shift: the debug window's default.
    private static InputBinding CtrlShift(Key key) =>
        InputBinding.Of(key, KeyModifiers.Ctrl | KeyModifiers.Shift);

    /// <summary>
    /// Wraps a mouse button as a binding. The rows use it for attack and guard on the left and
    /// right buttons, and for zooming, where the wheel directions WheelUp and WheelDown count as
    /// buttons.
    /// </summary>
    private static InputBinding Mouse(MouseButton button) => InputBinding.Of(button);

    /// <summary>
    /// Wraps a gamepad button as a binding. Several rows share a button, such as B for dodge and
    /// for backing out of menus, or the shoulder buttons for combat and for switching windows. How
    /// such overlaps are resolved is left to whoever reads the registry.
    /// </summary>
    private static InputBinding Pad(JoyButton button) => InputBinding.Of(button);

    /// <summary>
    /// Wraps a gamepad axis with a direction sign. The rows pair -1 on LeftY with moving up and 1
    /// with moving down, -1 and 1 on LeftX with left and right, and use 1 for both triggers.
    /// </summary>
    private static InputBinding Stick(JoyAxis axis, int sign) => InputBinding.Of(axis, sign);

    /// <summary>
    /// Reads as a table because that is what the list is: id, group, name, description, then the
    /// default binding, a second binding and a default for a gamepad. A binding left out is
    /// <see cref="None"/>.
    ///
    /// <c>rebindable</c> set to false keeps an action out of the editors.
    /// </summary>
    private static KeyMapping M(
        string id,
        string group,
        string name,
        string description,
        InputBinding def,
        InputBinding? fix = null,
        InputBinding? pad = null,
        bool rebindable = true) =>
        new(id, name, description, group, def, fix ?? None, rebindable, pad ?? None);

    /// <summary>Every registered mapping, in panel order.</summary>
    public static readonly IReadOnlyList<KeyMapping> Mappings =
    [
        // General
        M("generalCancel", "general", "Cancel", "Closes windows and cancels the current action.", K(Key.Escape), fix: K(Key.Escape), pad: Pad(JoyButton.Back)),
        M("generalMenu", "general", "Menu", "Opens the game menu.", None, pad: Pad(JoyButton.Start)),
        M("generalInteract", "general", "Interact", "Talks, opens, picks up or uses what is in front of you.", K(Key.E), pad: Pad(JoyButton.A)),

        // Movement
        M("moveUp", "movement", "Move up", "Walks up the screen.", K(Key.W), fix: K(Key.Up), pad: Stick(JoyAxis.LeftY, -1)),
        M("moveDown", "movement", "Move down", "Walks down the screen.", K(Key.S), fix: K(Key.Down), pad: Stick(JoyAxis.LeftY, 1)),
        M("moveLeft", "movement", "Move left", "Walks left.", K(Key.A), fix: K(Key.Left), pad: Stick(JoyAxis.LeftX, -1)),
        M("moveRight", "movement", "Move right", "Walks right.", K(Key.D), fix: K(Key.Right), pad: Stick(JoyAxis.LeftX, 1)),
        M("moveSprint", "movement", "Sprint", "Hold to run faster between camps; it costs stamina and drops to a walk when stamina runs out. Gamepad: press the left stick while moving; it runs until you let go of the stick.", K(Key.Shift)),

        // Combat
        M("combatDodge", "combat", "Dodge", "Rolls in the direction you move; brief invulnerability.", K(Key.Space), pad: Pad(JoyButton.B)),
        M("combatAttack", "combat", "Attack", "Swings the sword (press again to continue the combo); with the bow, hold to draw and let go to shoot.", Mouse(MouseButton.Left), pad: Pad(JoyButton.RightShoulder)),
        M("combatGuard", "combat", "Guard", "Hold to block; time it with a hit for a perfect guard.", Mouse(MouseButton.Right), pad: Pad(JoyButton.LeftShoulder)),
        M("combatWeaponSwap", "combat", "Swap weapon", "Switches between sword and shield and the bow.", K(Key.Q), pad: Pad(JoyButton.Y)),
        M("combatEat", "combat", "Eat", "Eats the food in the food slot: heals, and some food gives a buff. Five per fight.", K(Key.R), pad: Pad(JoyButton.X)),
        M("combatRune1", "combat", "Rune 1", "Casts the rune in your weapon's first slot.", K(Key.F)),
        M("combatRune2", "combat", "Rune 2", "Casts the rune in your weapon's second slot.", K(Key.G)),
        M("combatRuneHold", "combat", "Ability hold", "Gamepad: hold, then X, Y, A or B uses ability slot 1, 2, 3 or 4.", None, pad: Stick(JoyAxis.TriggerRight, 1), rebindable: false),
        M("combatAbility1", "combat", "Ability 1", "Uses ability slot 1 (empty: your weapon's first rune). Gamepad: hold the right trigger and press X.", K(Key.Key1)),
        M("combatAbility2", "combat", "Ability 2", "Uses ability slot 2 (empty: your weapon's second rune). Gamepad: hold the right trigger and press Y.", K(Key.Key2)),
        M("combatAbility3", "combat", "Ability 3", "Uses ability slot 3. Gamepad: hold the right trigger and press A.", K(Key.Key3)),
        M("combatAbility4", "combat", "Ability 4", "Uses ability slot 4. Gamepad: hold the right trigger and press B.", K(Key.Key4)),

        // Interface
        M("interfaceToggle", "interface", "Toggle interface", "Shows or hides the interface.", K(Key.H)),
        M("interfaceScreenshot", "interface", "Screenshot", "Saves a screenshot.", K(Key.F11)),
        M("interfaceInspectorBack", "interface", "Inspector back", "Returns one step in inspector history.", K(Key.Backspace)),
        M("interfacePreviousTab", "interface", "Previous tab", "Selects the previous tab in tabbed button groups.", K(Key.Home)),
        M("interfaceNextTab", "interface", "Next tab", "Selects the next tab in tabbed button groups.", K(Key.End)),
        M("interfaceDebug", "interface", "Debug window", "Opens the debug window (development builds).", CtrlShift(Key.C)),
        // Playtest: marks a moment for the developers, with or without a note.
        M("interfaceMark", "interface", "Mark moment", "Playtest: marks this moment for the developers when something feels wrong.", K(Key.F9)),
        M("interfaceMarkNote", "interface", "Mark with note", "Playtest: marks this moment and asks for a short note first.", InputBinding.Of(Key.F9, KeyModifiers.Shift)),
        M("interfaceInventory", "interface", "Inventory", "Opens and closes your bag and equipment.", K(Key.I), pad: Pad(JoyButton.RightStick)),
        M("interfaceCharacter", "interface", "Character", "Opens your bag on the character sheet; press again to close it. Gamepad: the bag's RT steps to the sheet.", K(Key.C)),
        M("interfaceQuests", "interface", "Quests", "Opens and closes the quest log. Gamepad: the game menu's Quests.", K(Key.J)),
        M("interfaceMinimap", "interface", "Minimap", "Hides or shows the corner minimap. Gamepad: Settings, Interface, Show minimap.", K(Key.N)),
        M("interfaceParty", "interface", "Party", "Opens and closes the party window.", K(Key.P)),
        M("interfacePartyInvite", "interface", "Invite to party", "Invites the nearest other player to your party. Gamepad: the party window's Invite nearby, or a chat line's Invite.", InputBinding.Of(Key.P, KeyModifiers.Shift)),
        M("interfaceMap", "interface", "Map", "Opens and closes the region map. Gamepad: the game menu's Map.", K(Key.M)),
        M("interfaceRuneBench", "interface", "Rune bench", "Opens and closes the rune bench, where runes go into your weapons for a small fee. Gamepad: the game menu's Runes.", K(Key.K)),
        M("interfaceTalents", "interface", "Talents", "Opens and closes your talents: attribute points, the trees, the ability bar and builds A and B. Gamepad: the game menu's Talents.", K(Key.T)),
        M("interfaceFishLog", "interface", "Fish log", "Opens and closes your fish log: the fish of each water, your records and titles. Gamepad: the game menu's Fish log.", K(Key.L)),
        M("interfaceAdmin", "interface", "Admin", "Admins only: opens and closes the admin window (time of day, levels, items, teleport). Gamepad: the game menu's Admin.", K(Key.F8)),
        M("interfaceChat", "interface", "Chat", "Types a line to players nearby, your party or a whisper. / opens it with the slash typed. Gamepad: the game menu's Chat expands the chat box with quick-chat phrases.", K(Key.Enter)),
        M("interfaceRadial", "interface", "Quick-use wheel", "Gamepad: hold for the wheel of food, runes, weapon swap and emotes; point and let go to use.", None, pad: Stick(JoyAxis.TriggerLeft, 1), rebindable: false),

        // Quick slots, shared by the keyboard and the gamepad.
        M("interfaceQuickSlot1", "interface", "Quick slot 1", "Uses what is in quick slot 1; over a bag item, puts it there.", K(Key.Key5), pad: Pad(JoyButton.DpadUp)),
        M("interfaceQuickSlot2", "interface", "Quick slot 2", "Uses what is in quick slot 2; over a bag item, puts it there.", K(Key.Key6), pad: Pad(JoyButton.DpadRight)),
        M("interfaceQuickSlot3", "interface", "Quick slot 3", "Uses what is in quick slot 3; over a bag item, puts it there.", K(Key.Key7), pad: Pad(JoyButton.DpadDown)),
        M("interfaceQuickSlot4", "interface", "Quick slot 4", "Uses what is in quick slot 4; over a bag item, puts it there.", K(Key.Key8), pad: Pad(JoyButton.DpadLeft)),
        M("cameraZoomIn", "interface", "Zoom in", "Moves the camera closer; it tilts down a little toward the houses.", Mouse(MouseButton.WheelUp)),
        M("cameraZoomOut", "interface", "Zoom out", "Moves the camera further out; it tilts up a little to see more of the fight.", Mouse(MouseButton.WheelDown)),
        M("cameraZoomPad", "interface", "Zoom (gamepad)", "Gamepad: press the left stick while standing still to step the camera out, in and back to the default (while moving it sprints).", None, pad: Pad(JoyButton.LeftStick)),
        M("interfaceUiBack", "interface", "Back in menus", "Backs out of a menu, the wheel or a window while the gamepad is using them.", None, pad: Pad(JoyButton.B)),
        M("interfacePreviousWindow", "interface", "Previous tab or window", "In menus: the previous tab, or the previous open window.", None, pad: Pad(JoyButton.LeftShoulder)),
        M("interfaceNextWindow", "interface", "Next tab or window", "In menus: the next tab, or the next open window.", None, pad: Pad(JoyButton.RightShoulder)),
    ];

    /// <summary>
    /// Maps a mapping's id to its default on one platform. Only the ids that differ: everything
    /// else keeps the default the main list gave it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, InputBinding>> PlatformDefaults =
        new Dictionary<string, IReadOnlyDictionary<string, InputBinding>>(StringComparer.Ordinal)
        {
            [MacOsName] = new Dictionary<string, InputBinding>(StringComparer.Ordinal)
            {
                // Shift and Meta with C in place of Control and Shift.
                ["interfaceDebug"] = InputBinding.Of(Key.C, KeyModifiers.Shift | KeyModifiers.Meta),
            },
        };

    /// <summary>
    /// Returns the full mapping list with one platform's default overrides applied, in the same
    /// order and with the same count as Mappings. For example, "macOS" yields a list where
    /// interfaceDebug defaults to Shift+Meta+C and every other row is unchanged. Any name without
    /// an entry gets Mappings back as it is. The lookup is ordinal and case-sensitive, and
    /// platformName must not be null, because the backing Dictionary rejects a null key.
    /// </summary>
    public static IReadOnlyList<KeyMapping> MappingsFor(string platformName)
    {
        // An exact, case-sensitive match is required, so a name like "macos" finds no overrides
        // and falls back to the plain list.
        if (!PlatformDefaults.TryGetValue(platformName, out var platformKeys))
        {
            // Returns the shared static list itself rather than a copy, so callers on a platform
            // without overrides all hold the same instance.
            return Mappings;
        }

        // ToList runs the projection at once, so the result is a fixed list built at call time.
        // Rows without an override are passed through as the same objects found in Mappings.
        return Mappings.Select(mapping => WithPlatformDefault(mapping, platformKeys)).ToList();
    }

    /// <summary>
    /// Replaces only DefaultBinding, using a with-copy, when the platform table has the mapping's
    /// id. The second binding, the gamepad binding and the rebindable flag carry over unchanged.
    /// The row in Mappings is left untouched, so on macOS Mappings still holds Ctrl+Shift+C for
    /// interfaceDebug while the returned copy holds Shift+Meta+C.
    /// </summary>
    private static KeyMapping WithPlatformDefault(
        KeyMapping mapping,
        IReadOnlyDictionary<string, InputBinding> platformKeys) =>
        platformKeys.TryGetValue(mapping.Id, out var binding)
            ? mapping with { DefaultBinding = binding }
            : mapping;

    /// <summary>
    /// Godot's OS.GetName gives the running platform's name. MappingsFor compares it ordinally
    /// against the keys of PlatformDefaults, such as MacOsName.
    /// </summary>
    public static string CurrentPlatformName() => OS.GetName();

    /// <summary>
    /// Passing platformName lets a caller register another platform's defaults. Leaving it null
    /// falls back to the platform Godot reports at the moment of the call.
    /// </summary>
    public static void RegisterInto(IKeyMappingRegistry registry, string? platformName = null)
    {
        // Groups go in before any mapping, in their listed order, so each mapping's group id
        // already names a registered group when the mapping arrives.
        foreach (var group in Groups) registry.RegisterGroup(group);
        // Mappings are registered one by one in panel order. For macOS, that means the copy
        // carrying the Shift+Meta debug default is the one the registry receives.
        foreach (var mapping in MappingsFor(platformName ?? CurrentPlatformName())) registry.Register(mapping);
    }
}
