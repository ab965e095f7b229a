/*
 * Byte-backed enum of three effect shapes; Ring is the default zero.
 */
namespace Calrivan.Client.Ui.Descent.Model;

public enum ModifierFxShape : byte { Ring, Patch, Shards }
