/*
 * Names the two results of posting a notification: added or merged.
 */
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Model;

public enum NotificationPostResult
{
    Added,
    Merged,
}
