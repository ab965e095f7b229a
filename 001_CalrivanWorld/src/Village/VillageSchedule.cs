namespace Calrivan.World.Village;

using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

/// <summary>One stretch of a plan: walk a route, work a spot, idle, or finish.</summary>
public sealed class VSeg
{
    public int Start;                                  // absolute sim ms
    public int End;
    public VSegKind Kind;
    public VPoint[] Path = Array.Empty<VPoint>();      // Walk: waypoints
    public int[] Cum = Array.Empty<int>();             // Walk: running lengths along Path
    public VPoint Look;                                // where the head turns, where there is one
    public string Activity = "";
    /// <summary>
    /// Clip, Activity, Hold, Door and Spot start empty rather than null.
    /// </summary>
    public string[] Clip = Array.Empty<string>();      // clips that make up the activity
    /// <summary>
    /// For example, 4000 restarts the whole clip sequence every four seconds.
    /// </summary>
    public int EveryMs;                                // loop the whole sequence at this period; 0 plays it once
    public string Hold = "";
    public string Door = "";                           // entering a building: its door
    public string Spot = "";                           // the named place the segment lands on
}

/// <summary>What the path engine knows about one character at a given instant - enough to draw it.</summary>
public readonly record struct VPose(bool Visible, VPoint Pos, int HeadX, int HeadZ, bool Moving, string? Activity, IReadOnlyList<string>? Clip, int ActMs, int EveryMs, string? Hold);
