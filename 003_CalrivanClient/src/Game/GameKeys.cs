using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Settings.KeyInput;

namespace Calrivan.Client.Game;

/// The game's own keys: every bindable key the shipped client uses, with its
/// default(s) and the gamepad buttons and sticks that stand in for each one.
/// Built-in Godot actions (core/ui_*) are not remapped here: only
/// player-invoked game verbs.
public static class GameKeys
{
	/// A plain key without modifiers.
	private static InputBinding K(Key key) => InputBinding.Of(key);

	/// The key with Ctrl+Shift held.
	private static InputBinding CtrlShift(Key key) => InputBinding.Of(key, KeyModifiers.Ctrl | KeyModifiers.Shift);

	/// <summary>
	/// Godot reports the scroll wheel as mouse buttons, so WheelUp and WheelDown go through here
	/// for the zoom keys.
	/// </summary>
	private static InputBinding Mouse(MouseButton button) => InputBinding.Of(button);

	/// <summary>
	/// Some buttons carry two actions. B is Dodge and also Back in menus, the left shoulder is
	/// Guard and also Previous tab, and the right shoulder is Attack and also Next tab. The menu
	/// descriptions limit those actions to menus. The left stick press is both the gamepad zoom
	/// and, by its description, sprint while moving.
	/// </summary>
	private static InputBinding Pad(JoyButton button) => InputBinding.Of(button);

	/// <summary>
	/// sign picks the half of the axis: on the left stick -1 is up or left and 1 is down or right,
	/// as Godot reports Y growing downward. Triggers only report values from 0 to 1, so they always
	/// take 1, as the ability hold and the quick-use wheel do.
	/// </summary>
	private static InputBinding Stick(JoyAxis axis, int sign) => InputBinding.Of(axis, sign);

	/// <summary>
	/// fix and pad fall back to NoKey and rebindable to true, so a mapping passes only what it has.
	/// M takes group before name but passes them by name, so the order differs from the record's.
	/// Ids are matched as plain strings by PlayButtons and PlatformDefaults, so renaming an id here
	/// means renaming it there too. Keys also count as different when only the modifiers differ: F9
	/// and Shift+F9, P and Shift+P, and C and Ctrl+Shift+C are each two separate actions.
	/// </summary>
	private static KeyMapping M(
		string id,
		string group,
		string name,
		string description,
		InputBinding def,
		InputBinding? fix = null,
		InputBinding? pad = null,
		bool rebindable = true
	)
		=> new(
			Id: id, DisplayName: name, Description: description, GroupId: group,
			DefaultBinding: def, FixedBinding: fix ?? InputBinding.NoKey, Rebindable: rebindable,
			PadBinding: pad ?? None
		);

	/// <summary>
	/// Each mapping's group must be one of these ids: "general", "movement", "combat" or
	/// "interface". The second value is the name that is shown for the group.
	/// </summary>
	public static readonly IReadOnlyList<KeyGroup> Groups =
	[
		new("general", "General"),
		new("movement", "Movement"),
		new("combat", "Combat"),
		new("interface", "Interface"),
	];

	/// <summary>
	/// Must stay above Mappings: static field initializers run in textual order, so below it None
	/// would still hold its default value while Mappings and M read it, instead of NoKey.
	/// </summary>
	private static readonly InputBinding None = InputBinding.NoKey;

	/// The game's keys, in settings order.
	public static readonly IReadOnlyList<KeyMapping> Mappings =
	[
		M("generalCancel", "general", "Cancel", "Closes windows and cancels the current action.",
			K(Key.Escape), fix: K(Key.Escape), pad: Pad(JoyButton.Back)),
		M("generalMenu", "general", "Menu", "Opens the game menu.",
			None, pad: Pad(JoyButton.Start)),
		M("generalInteract", "general", "Interact",
			"Talks, opens, picks up or uses what is in front of you.",
			K(Key.E), pad: Pad(JoyButton.A)),

		M("moveUp", "movement", "Move up", "Walks up the screen.",
			K(Key.W), fix: K(Key.Up), pad: Stick(JoyAxis.LeftY, -1)),
		M("moveDown", "movement", "Move down", "Walks down the screen.",
			K(Key.S), fix: K(Key.Down), pad: Stick(JoyAxis.LeftY, 1)),
		M("moveLeft", "movement", "Move left", "Walks left.",
			K(Key.A), fix: K(Key.Left), pad: Stick(JoyAxis.LeftX, -1)),
		M("moveRight", "movement", "Move right", "Walks right.",
			K(Key.D), fix: K(Key.Right), pad: Stick(JoyAxis.LeftX, 1)),
		M("moveSprint", "movement", "Sprint",
			"Hold to run faster between camps; it costs stamina and drops to a walk when stamina runs out. Gamepad: press the left stick while moving; it runs until you let go of the stick.",
			K(Key.Shift)),

		M("combatDodge", "combat", "Dodge",
			"Rolls in the direction you move; brief invulnerability.",
			K(Key.Space), pad: Pad(JoyButton.B)),
		M("combatAttack", "combat", "Attack",
			"Swings the sword (press again to continue the combo); with the bow, hold to draw and let go to shoot.",
			Mouse(MouseButton.Left), pad: Pad(JoyButton.RightShoulder)),
		M("combatGuard", "combat", "Guard", "Hold to block; time it with a hit for a perfect guard.",
			Mouse(MouseButton.Right), pad: Pad(JoyButton.LeftShoulder)),
		M("combatWeaponSwap", "combat", "Swap weapon",
			"Switches between sword and shield and the bow.",
			K(Key.Q), pad: Pad(JoyButton.Y)),
		M("combatEat", "combat", "Eat",
			"Eats the food in the food slot: heals, and some food gives a buff. Five per fight.",
			K(Key.R), pad: Pad(JoyButton.X)),
		M("combatRune1", "combat", "Rune 1",
			"Casts the rune in your weapon's first slot.",
			K(Key.F)),
		M("combatRune2", "combat", "Rune 2",
			"Casts the rune in your weapon's second slot.",
			K(Key.G)),
		M("combatRuneHold", "combat", "Ability hold",
			"Gamepad: hold, then X, Y, A or B uses ability slot 1, 2, 3 or 4.",
			None, pad: Stick(JoyAxis.TriggerRight, 1), rebindable: false),
		M("combatAbility1", "combat", "Ability 1",
			"Uses ability slot 1 (empty: your weapon's first rune). Gamepad: hold the right trigger and press X.",
			K(Key.Key1)),
		M("combatAbility2", "combat", "Ability 2",
			"Uses ability slot 2 (empty: your weapon's second rune). Gamepad: hold the right trigger and press Y.",
			K(Key.Key2)),
		M("combatAbility3", "combat", "Ability 3",
			"Uses ability slot 3 (empty: your weapon's third rune). Gamepad: hold the right trigger and press A.",
			K(Key.Key3)),
		M("combatAbility4", "combat", "Ability 4",
			"Uses ability slot 4. Gamepad: hold the right trigger and press B.",
			K(Key.Key4)),

		M("interfaceToggle", "interface", "Toggle interface", "Shows or hides the interface.",
			K(Key.H)),
		M("interfaceScreenshot", "interface", "Screenshot",
			"Saves a screenshot.", K(Key.F11)),
		M("interfaceInspectorBack", "interface", "Inspector back",
			"Returns one step in inspector history.", K(Key.Backspace)),
		M("interfaceDebug", "interface", "Debug window",
			"Opens the debug window (development builds).",
			CtrlShift(Key.C)),
		M("interfaceMark", "interface", "Mark moment",
			"Playtest: marks this moment for the developers when something feels wrong.",
			K(Key.F9)),
		M("interfaceMarkNote", "interface", "Mark with note",
			"Playtest: marks this moment and asks for a short note first.",
			InputBinding.Of(Key.F9, KeyModifiers.Shift)),
		M("interfaceInventory", "interface", "Inventory",
			"Opens and closes your bag and equipment.", K(Key.I),
			pad: Pad(JoyButton.RightStick)),
		M("interfaceCharacter", "interface", "Character",
			"Opens your bag on the character sheet; press again to close it. Gamepad: the bag's RT steps to the sheet.",
			K(Key.C)),
		M("interfaceQuests", "interface", "Quests",
			"Opens and closes the quest log. Gamepad: the game menu's Quests.",
			K(Key.J)),
		M("interfaceMinimap", "interface", "Minimap",
			"Hides or shows the corner minimap. Gamepad: Settings, Interface, Show minimap.",
			K(Key.N)),
		M("interfaceParty", "interface", "Party",
			"Opens and closes the party window.", K(Key.P)),
		M("interfacePartyInvite", "interface", "Invite to party",
			"Invites the nearest other player to your party. Gamepad: the party window's Invite nearby, or a chat line's Invite.",
			InputBinding.Of(Key.P, KeyModifiers.Shift)),
		M("interfaceMap", "interface", "Map",
			"Opens and closes the region map. Gamepad: the game menu's Map.",
			K(Key.M)),
		M("interfaceRuneBench", "interface", "Rune bench",
			"Opens and closes the rune bench, where runes go into your weapons for a small fee. Gamepad: the game menu's Runes.",
			K(Key.K)),
		M("interfaceTalents", "interface", "Talents",
			"Opens and closes your talents: attribute points, the trees, the ability bar and builds A and B. Gamepad: the game menu's Talents.",
			K(Key.T)),
		M("interfaceFishLog", "interface", "Fish log",
			"Opens and closes your fish log: the fish of each water, your records and titles. Gamepad: the game menu's Fish log.",
			K(Key.L)),
		M("interfaceAdmin", "interface", "Admin",
			"Admins only: opens and closes the admin window (time of day, levels, items, teleport). Gamepad: the game menu's Admin.",
			K(Key.F12)),
		M("interfaceChat", "interface", "Chat",
			"Types a line to players nearby, your party or a whisper. / opens it with the slash typed. Gamepad: the game menu's Chat expands the chat box with quick-chat phrases.",
			K(Key.Enter)),
		M("interfaceRadial", "interface", "Quick-use wheel",
			"Gamepad: hold for the wheel of food, runes, weapon swap and emotes; point and let go to use.",
			None, pad: Stick(JoyAxis.TriggerLeft, 1), rebindable: false),
		M("interfaceQuickSlot1", "interface", "Quick slot 1",
			"Uses what is in quick slot 1; over a bag item, puts it there.",
			K(Key.Key5), pad: Pad(JoyButton.DpadUp)),
		M("interfaceQuickSlot2", "interface", "Quick slot 2",
			"Uses what is in quick slot 2; over a bag item, puts it there.",
			K(Key.Key6), pad: Pad(JoyButton.DpadRight)),
		M("interfaceQuickSlot3", "interface", "Quick slot 3",
			"Uses what is in quick slot 3; over a bag item, puts it there.",
			K(Key.Key7), pad: Pad(JoyButton.DpadDown)),
		M("interfaceQuickSlot4", "interface", "Quick slot 4",
			"Uses what is in quick slot 4; over a bag item, puts it there.",
			K(Key.Key8), pad: Pad(JoyButton.DpadLeft)),
		M("cameraZoomIn", "interface", "Zoom in",
			"Moves the camera closer; it tilts down a little toward the houses.",
			Mouse(MouseButton.WheelUp)),
		M("cameraZoomOut", "interface", "Zoom out",
			"Moves the camera further out; it tilts up a little to see more of the fight.",
			Mouse(MouseButton.WheelDown)),
		M("cameraZoomPad", "interface", "Zoom (gamepad)",
			"Gamepad: press the left stick while standing still to step the camera out, in and back to the default (while moving it sprints).",
			None, pad: Pad(JoyButton.LeftStick)),
		M("interfaceUiBack", "interface", "Back in menus",
			"Backs out of a menu, the wheel or a window while the gamepad is using them.",
			None, pad: Pad(JoyButton.B)),
		M("interfacePreviousWindow", "interface", "Previous tab or window",
			"In menus: the previous tab, or the previous open window.",
			None, pad: Pad(JoyButton.LeftShoulder)),
		M("interfaceNextWindow", "interface", "Next tab or window",
			"In menus: the next tab, or the next open window.",
			None, pad: Pad(JoyButton.RightShoulder)),
	];

	/// Built-in per-host default overrides. Keyed platform name, then action
	/// id.
	private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, InputBinding>>
		PlatformDefaults = new Dictionary<string, IReadOnlyDictionary<string, InputBinding>>(StringComparer.Ordinal)
		{
			["macOS"] = new Dictionary<string, InputBinding>(StringComparer.Ordinal)
			{
				["interfaceDebug"] =
					InputBinding.Of(Key.C, KeyModifiers.Shift | KeyModifiers.Meta),
			},
		};

	/// The play keys.
	private static readonly string[] PlayButtons =
	[
		"combatDodge", "combatAttack", "combatGuard", "combatWeaponSwap",
		"combatEat", "combatRune1", "combatRune2",
		"interfaceQuickSlot1", "interfaceQuickSlot2", "interfaceQuickSlot3",
		"interfaceQuickSlot4",
	];

	/// The whole catalog: groups, mappings, platform defaults and play keys.
	public static KeyCatalog Catalog { get; } = new(Groups, Mappings)
	{
		PlatformDefaults = PlatformDefaults,
		PlayButtons = PlayButtons,
	};
}
