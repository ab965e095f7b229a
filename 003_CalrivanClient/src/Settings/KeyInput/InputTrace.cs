/*
 * Prints timestamped input trace lines to the Godot console only when the environment variable
 * HG_TRACE_INPUT is exactly "1".
 */
using Godot;

namespace Calrivan.Client.Settings.KeyInput;

public static class InputTrace
{
    public static readonly bool On = OS.GetEnvironment("HG_TRACE_INPUT") == "1";

    public static void Line(string what)
    {
        if (!On)
        {
            return;
        }

        GD.Print(
            $"TRACE {what} us={Time.GetTicksUsec()} frame={Engine.GetProcessFrames()}" +
            $" fps={Engine.GetFramesPerSecond():F0}");
    }
}
