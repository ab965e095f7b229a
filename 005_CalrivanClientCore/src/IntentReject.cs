using Calrivan.Protocol;

namespace Calrivan.ClientCore;

/// <summary>
/// What to do with the rejection an intent got back. Each intent that has one registers its own handler with
/// <see cref="IntentRejectRouter"/>.
/// </summary>
public delegate void IntentRejectHandler(in IntentRejectPacket p);
