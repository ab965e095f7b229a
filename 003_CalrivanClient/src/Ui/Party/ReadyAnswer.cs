/*
 * Per-member ready answer; Pending is zero, so a default reads pending.
 */
namespace Calrivan.Client.Ui.Party;

public enum ReadyAnswer { Pending, Accepted, Declined }
