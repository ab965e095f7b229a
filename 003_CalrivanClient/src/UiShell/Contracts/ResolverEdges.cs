/*
 * Edge flags, one bit each, combinable by bitwise OR; None is zero.
 */
using System;

namespace Calrivan.Client.UiShell.Contracts;

[Flags]
public enum ResolverEdges
{
    None = 0,
    Top = 1 << 0,
    Left = 1 << 1,
    Bottom = 1 << 2,
    Right = 1 << 3
}
