/*
 * Contract with one method that shows a notification text.
 */
namespace Calrivan.Client.UiShell.Contracts;

public interface ISystemNotifications
{
    public void Show(string text);
}
