/*
 * Contract to open, close and query whether a pause menu is open.
 */
namespace Calrivan.Client.UiShell.Contracts;

public interface IPauseMenu
{
    public bool IsOpen { get; }

    public void Open();

    public void Close();
}
