/*
 * Five hint kinds as a plain enum; Death is zero.
 */
namespace Calrivan.Client.Ui.Onboarding.Model;

public enum HintKind { Death, Loot, Vendor, Unguardable, FireArrow }
