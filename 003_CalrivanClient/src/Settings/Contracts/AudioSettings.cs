/*
 * Audio preferences: a volume list, with background muting on unless set otherwise.
 */
using System.Collections.Generic;

namespace Calrivan.Client.Settings.Contracts;

public sealed record AudioSettings(IReadOnlyList<float> Volumes)
{
	public const int ChannelCount = 8;
	public bool MuteInBackground { get; init; } = true;
}
