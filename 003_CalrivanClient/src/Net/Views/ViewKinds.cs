/*
 * Five view-side enums; only Threat is byte-backed, starting at None.
 */
namespace Calrivan.Client.Net.Views;

public enum BlowKind { Light, Heavy, Chop, Other }

public enum HeldBody { Own, Monster, Other }

public enum HitstopScope { All, Pair }

public enum LootGrade { Common, Fine, Masterwork }

public enum Threat : byte { None, Coming, WindingUp, Unguardable, HitFrom }
