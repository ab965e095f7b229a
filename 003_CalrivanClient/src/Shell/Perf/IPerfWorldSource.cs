using System;

namespace Calrivan.Client.Shell.Perf;

/// <summary>One process's facts for the performance overlay.</summary>
public interface IPerfWorldSource
{
    /// <summary>A frame is starting; carries its delta.</summary>
    public event Action<double> FrameStarting;

    /// <summary>The frame's numbers are all in.</summary>
    public event Action<double> FrameUpdated;

    /// <summary>
    /// Read once FrameUpdated has fired, when the frame's numbers are all in.
    /// </summary>
    public PerfWorld ReadWorld();
}
