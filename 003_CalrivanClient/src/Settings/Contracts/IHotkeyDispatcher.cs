/*
 * Contract holding hotkey registrations and a settable input context.
 */
namespace Calrivan.Client.Settings.Contracts;

public interface IHotkeyDispatcher
{
    public IInputContext Context { get; set; }

    public void Register(Hotkey hotkey);

    public void Unregister(Hotkey hotkey);
}
