/*
 * Holds the string ids of the input actions as constants, and groups the four ability actions and
 * the four quick-slot actions into ordered lists. Each list puts slot 1 at index 0.
 */
using System.Collections.Generic;

namespace Calrivan.Client.Game;

// Ids of the input actions, plus the ordered ability and quick-slot sets.
public static class ActionIds
{
    /// <summary>
    /// Each value is its constant's name with the first letter lowercased. Const values are copied
    /// into the callers that reference them when those callers compile, so editing a value means
    /// rebuilding those callers too. Any stored data keyed by the old string would no longer match.
    /// </summary>
    public const string GeneralCancel = "generalCancel";
    public const string MoveUp = "moveUp";
    public const string MoveDown = "moveDown";
    public const string MoveLeft = "moveLeft";
    public const string MoveRight = "moveRight";
    public const string MoveSprint = "moveSprint";
    public const string CombatDodge = "combatDodge";
    public const string CombatAttack = "combatAttack";
    public const string CombatGuard = "combatGuard";
    public const string CombatWeaponSwap = "combatWeaponSwap";
    /// <summary>
    /// CombatRuneHold is a separate id from the two rune slots, so binding it does not rebind
    /// CombatRune1 or CombatRune2.
    /// </summary>
    public const string CombatRune1 = "combatRune1";
    public const string CombatRune2 = "combatRune2";
    public const string CombatRuneHold = "combatRuneHold";
    public const string CombatAbility1 = "combatAbility1";
    public const string CombatAbility2 = "combatAbility2";
    public const string CombatAbility3 = "combatAbility3";
    public const string CombatAbility4 = "combatAbility4";
    public const string CombatEat = "combatEat";
    public const string GeneralInteract = "generalInteract";
    public const string GeneralMenu = "generalMenu";
    public const string InterfaceToggle = "interfaceToggle";
    public const string InterfaceScreenshot = "interfaceScreenshot";
    public const string InterfaceInspectorBack = "interfaceInspectorBack";
    public const string InterfaceDebug = "interfaceDebug";
    public const string InterfaceMark = "interfaceMark";
    public const string InterfaceMarkNote = "interfaceMarkNote";
    public const string InterfaceInventory = "interfaceInventory";
    public const string CameraZoomIn = "cameraZoomIn";
    public const string CameraZoomOut = "cameraZoomOut";
    /// <summary>
    /// CameraZoomPad is a third zoom id, separate from the zoom-in and zoom-out pair.
    /// </summary>
    public const string CameraZoomPad = "cameraZoomPad";
    public const string InterfaceCharacter = "interfaceCharacter";
    public const string InterfaceQuests = "interfaceQuests";
    public const string InterfaceMinimap = "interfaceMinimap";
    public const string InterfaceParty = "interfaceParty";
    public const string InterfacePartyInvite = "interfacePartyInvite";
    public const string InterfaceMap = "interfaceMap";
    public const string InterfaceRuneBench = "interfaceRuneBench";
    public const string InterfaceTalents = "interfaceTalents";
    public const string InterfaceFishLog = "interfaceFishLog";
    public const string InterfaceAdmin = "interfaceAdmin";
    public const string InterfaceChat = "interfaceChat";
    public const string InterfaceUiBack = "interfaceUiBack";
    public const string InterfacePreviousWindow = "interfacePreviousWindow";
    public const string InterfaceNextWindow = "interfaceNextWindow";
    public const string InterfaceRadial = "interfaceRadial";
    public const string InterfaceQuickSlot1 = "interfaceQuickSlot1";
    public const string InterfaceQuickSlot2 = "interfaceQuickSlot2";
    public const string InterfaceQuickSlot3 = "interfaceQuickSlot3";
    public const string InterfaceQuickSlot4 = "interfaceQuickSlot4";

    /// <summary>
    /// Ordered by slot number, so CombatAbility3 sits at index 2. Valid indices run from 0 to 3.
    /// The field is readonly and the interface exposes no mutators, so callers can neither reorder
    /// the list nor replace it.
    /// </summary>
    public static readonly IReadOnlyList<string> Abilities =
    [
        CombatAbility1, CombatAbility2, CombatAbility3, CombatAbility4,
    ];

    /// <summary>
    /// Follows the same order rule as Abilities: InterfaceQuickSlot1 is at index 0, and there are
    /// exactly four entries.
    /// </summary>
    public static readonly IReadOnlyList<string> QuickSlots =
    [
        InterfaceQuickSlot1, InterfaceQuickSlot2, InterfaceQuickSlot3, InterfaceQuickSlot4,
    ];
}
