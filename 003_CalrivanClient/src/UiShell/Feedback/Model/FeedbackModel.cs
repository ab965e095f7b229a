/*
 * Declares feedback cues, tones and tier badges, plus a sink that plays a cue.
 */
namespace Calrivan.Client.UiShell.Feedback.Model;

public enum FeedbackCue
{
    InfoChime,

    AttentionChime,

    ActNowChime,

    QuestSting,

    /// <summary>
    /// Place and Error fix the values 5 and 6, while the first four members take 0 to 3, so no
    /// member has the value 4.
    /// </summary>
    Place = 5,

    Error = 6,
}

public enum FeedbackTone
{
    Neutral,

    Good,

    Bad,
}

public interface IFeedbackCueSink
{
    void Play(FeedbackCue cue);
}

public enum TierBadge
{
    Circle,
    Triangle,
}
