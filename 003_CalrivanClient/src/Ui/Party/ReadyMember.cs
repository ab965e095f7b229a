using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Party;

/// <summary>
///     One member's answer to a ready check.
/// </summary>
public sealed record ReadyMember(string Name, ReadyAnswer Answer, bool IsSelf);
