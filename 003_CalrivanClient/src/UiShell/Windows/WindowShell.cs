/*
 * Declares window hooks for attaching and refreshing a subject and for showing and hiding.
 */
namespace Calrivan.Client.UiShell.Windows;

public interface IWindowSubject
{
    void AttachSubject(object obj);

    void RefreshSubject();
}

public interface IWindowTabLifecycle
{
    void OnShown();

    void OnHidden();
}
