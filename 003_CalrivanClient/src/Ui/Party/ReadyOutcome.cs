/*
 * Five ready-check outcomes; Open is zero and the default value.
 */
namespace Calrivan.Client.Ui.Party;

public enum ReadyOutcome { Open, AllReady, Declined, TimedOut, Cancelled }
