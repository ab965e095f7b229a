/*
 * Byte-backed enum of three run outcomes; Cleared is the default zero.
 */
namespace Calrivan.Client.Ui.Descent.Model;

public enum RunOutcome : byte { Cleared, Wiped, Left }
