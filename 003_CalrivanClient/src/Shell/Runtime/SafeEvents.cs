/*
 * Logs errors to Godot's error output and raises an event by calling each subscriber in its own
 * try block, so one failing handler doesn't stop the rest. Null handlers raise nothing.
 */
using System;

namespace Calrivan.Client.Shell.Runtime;

public static class SafeEvents
{
    public static readonly Action<string, Exception> PushError = (what, e) => Godot.GD.PushError(what + ": " + e);

    public static void Raise<T>(Action<T> handlers, T arg, string what, Action<string, Exception> onError)
    {
        if (handlers == null) return;
        foreach (var d in handlers.GetInvocationList())
        {
            try
            {
                ((Action<T>)d)(arg);
            }
            catch (Exception e)
            {
                onError(what, e);
            }
        }
    }
}
