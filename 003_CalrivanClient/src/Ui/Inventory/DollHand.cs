namespace Calrivan.Client.Ui.Inventory;

/// <summary>
/// What the doll's right hand is asked to hold.
///
/// These are intents, not an animation lookup, which returns nothing while a
/// clip plays.
/// </summary>
public readonly record struct DollHand(bool Bow, bool TwoHanded, bool Staff = false);
