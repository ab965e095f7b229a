/*
 * Immutable record pairing a way's objective lines with whether it is met.
 */
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Quests.Model;

public sealed record QuestWayView(IReadOnlyList<string> Objectives, bool Met);
