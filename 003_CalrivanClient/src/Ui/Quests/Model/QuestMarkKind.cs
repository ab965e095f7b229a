/*
 * Byte-backed quest mark enum; None is zero, the default.
 */
namespace Calrivan.Client.Ui.Quests.Model;

public enum QuestMarkKind : byte { None, Progress, Available, Ready }
