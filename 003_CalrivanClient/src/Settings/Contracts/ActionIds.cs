/*
 * Holds the string ids for rebindable actions as constants, arranged under General, Movement,
 * Combat and Interface headings. Two ordered lists let slot-based code pick ability and quick-slot
 * ids by position instead of naming each constant. Every value is a distinct camelCase string, so
 * no two actions share a key. Because these are const, each string is copied into compiled
 * callers, and a changed value reaches only code rebuilt against it.
 */
using System.Collections.Generic;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// Stable string ids for every rebindable action — the JSON contract keys
/// under <c>keybinds/actions</c>. Changing an id's string (or reusing one)
/// invalidates stored rebinds, so these are versioned by the file schema.
/// </summary>
public static class ActionIds
{
    // General
    public const string GeneralCancel = "generalCancel";

    // Movement
    public const string MoveUp = "moveUp";
    /// <summary>
    /// Each direction has its own id, and MoveSprint is a fifth, separate key rather than a
    /// modifier stored on the directions.
    /// </summary>
    public const string MoveDown = "moveDown";
    public const string MoveLeft = "moveLeft";
    public const string MoveRight = "moveRight";
    public const string MoveSprint = "moveSprint";

    // Combat
    public const string CombatDodge = "combatDodge";
    public const string CombatAttack = "combatAttack";
    public const string CombatGuard = "combatGuard";
    public const string CombatWeaponSwap = "combatWeaponSwap";
    /// <summary>
    /// The two rune slots and CombatRuneHold are three distinct ids, and none of them is part of
    /// the Abilities list below.
    /// </summary>
    public const string CombatRune1 = "combatRune1";
    public const string CombatRune2 = "combatRune2";
    public const string CombatRuneHold = "combatRuneHold";
    /// <summary>
    /// These four feed Abilities in order, so Abilities[0] is "combatAbility1" and Abilities[3] is
    /// "combatAbility4". A fifth ability id added here would not join that list unless it is also
    /// added there.
    /// </summary>
    public const string CombatAbility1 = "combatAbility1";
    public const string CombatAbility2 = "combatAbility2";
    public const string CombatAbility3 = "combatAbility3";
    public const string CombatAbility4 = "combatAbility4";
    public const string CombatEat = "combatEat";

    // Interface
    public const string GeneralInteract = "generalInteract";
    /// <summary>
    /// GeneralMenu, like GeneralInteract above it, keeps a "general" prefix even though it is
    /// listed under the Interface heading. A stored key shows only the string, not the heading.
    /// </summary>
    public const string GeneralMenu = "generalMenu";
    public const string InterfaceToggle = "interfaceToggle";
    public const string InterfaceScreenshot = "interfaceScreenshot";
    public const string InterfaceInspectorBack = "interfaceInspectorBack";
    public const string InterfacePreviousTab = "interfacePreviousTab";
    public const string InterfaceNextTab = "interfaceNextTab";
    public const string InterfaceDebug = "interfaceDebug";
    public const string InterfaceMark = "interfaceMark";
    public const string InterfaceMarkNote = "interfaceMarkNote";
    public const string InterfaceInventory = "interfaceInventory";
    /// <summary>
    /// The camera zoom ids keep their own "camera" prefix inside this heading. CameraZoomPad is a
    /// third id beside the in and out pair.
    /// </summary>
    public const string CameraZoomIn = "cameraZoomIn";
    public const string CameraZoomOut = "cameraZoomOut";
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
    /// <summary>
    /// These four feed QuickSlots in order, so QuickSlots[2] is "interfaceQuickSlot3".
    /// </summary>
    public const string InterfaceQuickSlot1 = "interfaceQuickSlot1";
    public const string InterfaceQuickSlot2 = "interfaceQuickSlot2";
    public const string InterfaceQuickSlot3 = "interfaceQuickSlot3";
    public const string InterfaceQuickSlot4 = "interfaceQuickSlot4";

    /// <summary>The four ability slots, in order.</summary>
    public static readonly IReadOnlyList<string> Abilities =
        new[] { CombatAbility1, CombatAbility2, CombatAbility3, CombatAbility4 };

    /// <summary>The four consumable quick-slot bindings.</summary>
    public static readonly IReadOnlyList<string> QuickSlots =
        new[] { InterfaceQuickSlot1, InterfaceQuickSlot2, InterfaceQuickSlot3, InterfaceQuickSlot4 };
}
