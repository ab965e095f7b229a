namespace Calrivan.Client.Audio.Model;

/// <summary>The cue an action announces.</summary>
public enum ActionCue : byte { None = 0, GatherChop = 1, GatherForage = 2, GatherMine = 3, CraftWork = 4, CookWork = 5,
    /// <summary>
    /// Byte-backed, so a cue fits one byte, and None (0) is the default.
    /// </summary>
    QuestAccept = 6, QuestComplete = 7, LevelUp = 8 }
