using System;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// The feedback layer's knobs, all in one place.
/// </summary>
public sealed record FeedbackTunables
{
	/// <summary>A toast's exit fade.</summary>
	public TimeSpan ToastExit { get; init; } = TimeSpan.FromMilliseconds(150);

	/// <summary>How long a popup lives.</summary>
	public TimeSpan PopupLife { get; init; } = TimeSpan.FromSeconds(1);

	/// <summary>
	/// Whether an <see cref="NotificationTier.Info"/> toast sounds nothing.
	/// </summary>
	public bool InfoToastSilent { get; init; } = true;

	/// <summary>
	/// How many coin sounds a second a session may play. See
	/// <see cref="OnScreenCueGate"/>.
	/// </summary>
	public int MaxCoinsPerSecond { get; init; } = 4;

	/// <summary>
	/// The minimum guests carrying a thought before it may warn.
	/// </summary>
	public int ThoughtWarningMinimumGuests { get; init; } = 25;

	/// <summary>
	/// The warning threshold as a share of the park, written as a divisor rather
	/// than a percent so it stays integer and deterministic. Sixteen is one
	/// in sixteen.
	/// </summary>
	public int ThoughtWarningParkShareDivisor { get; init; } = 16;

	/// <summary>
	/// How many park weeks a thought stays quiet once the player has heard it.
	/// </summary>
	public int ThoughtWarningQuietWeeks { get; init; } = 4;

	/// <summary>See <see cref="ToastExit"/>, <see cref="PopupLife"/>, and <see cref="MaxCoinsPerSecond"/>.</summary>
	public FeedbackTunables WithTokens(TimeSpan toastExit, TimeSpan popupLife, int maxCoinsPerSecond) =>
		this with { ToastExit = toastExit, PopupLife = popupLife, MaxCoinsPerSecond = maxCoinsPerSecond };

	/// <summary>
	/// The toast cue for a tier, or null when that tier is silent.
	///
	/// <see cref="NotificationTier.Quest"/> is the only tier with a sting.
	/// </summary>
	public FeedbackCue? ToastCue(NotificationTier tier) => tier switch
	{
		NotificationTier.Info => InfoToastSilent ? null : FeedbackCue.InfoChime,
		NotificationTier.Attention => FeedbackCue.AttentionChime,
		NotificationTier.ActNow => FeedbackCue.ActNowChime,
		NotificationTier.Quest => FeedbackCue.QuestSting,
		_ => null,
	};

	/// <summary>
	/// Properties are init-only and WithTokens builds a copy with a with-expression, so this shared
	/// instance keeps its declared values. With these defaults a thought needs at least 25 guests
	/// and one in 16 of the park. In a 1,000-guest park that means 63 guests (63 × 16 = 1,008),
	/// since 62 gives only 992.
	/// </summary>
	public static readonly FeedbackTunables Default = new();
}
