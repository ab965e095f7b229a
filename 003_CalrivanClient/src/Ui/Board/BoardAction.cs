/*
 * Byte-backed enum whose zero value, None, is what default gives.
 */
namespace Calrivan.Client.Ui.Board;

public enum BoardAction : byte { None, Take, TurnIn }
