/*
 * Byte-backed enum of four phases, Rising first with value zero.
 */
namespace Calrivan.Client.Ui.Descent.Model;

public enum StairPhase : byte { Rising, Open, Voting, Chosen }
