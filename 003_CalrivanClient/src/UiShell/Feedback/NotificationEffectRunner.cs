/*
 * Dispatches notification effects to the UI and simulation callbacks in NotificationTargets, in
 * sequence order; the private overload switches on each effect's concrete type, and an effect with
 * no matching case does nothing.
 */
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Feedback.Model;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>Performs a resolved notification's effects against the UI and simulation (UI-C).</summary>
public static class NotificationEffectRunner
{
    public static void Run(System.Collections.Generic.IEnumerable<NotificationEffect> effects, NotificationTargets targets)
    {
        foreach (NotificationEffect effect in effects)
        {
            Run(effect, targets);
        }
    }

    private static void Run(NotificationEffect effect, NotificationTargets targets)
    {
        switch (effect)
        {
            case NotificationEffect.OpenSubject open:
                // When the inspector accessor yields null, the null-conditional skips the whole
                // call, so no window is created.
                targets.Inspector.Invoke()?.Open(open.Subject.CreateWindow(), InspectorOrigin.Notification);
                break;
            // With no PanTo callback, a pan effect matches no case and is dropped.
            case NotificationEffect.PanTo pan when targets.PanTo is { } centre:
                centre(pan.Location);
                break;
            case NotificationEffect.RunHook hook:
                hook.Hook();
                break;
            case NotificationEffect.Pause:
                // Pause is optional; a null callback makes this a no-op.
                targets.Pause?.Invoke();
                break;
        }
    }
}
