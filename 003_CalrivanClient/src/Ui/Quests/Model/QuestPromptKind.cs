/*
 * Byte-backed quest prompt enum; None is zero, the default value.
 */
namespace Calrivan.Client.Ui.Quests.Model;

public enum QuestPromptKind : byte { None, Kindle, Kiln, Point, Secret }
