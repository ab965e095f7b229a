/*
 * Three chat channels as a plain enum; Say is zero.
 */
namespace Calrivan.Client.Ui.Chat;

public enum ChatChannel { Say, Party, Whisper }
