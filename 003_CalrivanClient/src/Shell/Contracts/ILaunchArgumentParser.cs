using System.Collections.Generic;

namespace Calrivan.Client.Shell.Contracts;

/// <summary>Turns the command line into the launch's settings.</summary>
public interface ILaunchArgumentParser
{
    /// <summary>
    /// Receives the command line already split, one argument per entry.
    /// </summary>
    public LaunchArguments Parse(IReadOnlyList<string> args);
}
