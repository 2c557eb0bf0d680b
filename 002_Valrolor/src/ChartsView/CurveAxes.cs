using System;

namespace Valrolor.ChartsView;

/// <summary>
/// Axes a curve is bound to.
/// </summary>
[Flags]
public enum CurveAxes
{
    None = 0,
    X = 1,
    Y = 2,
    /// <summary>
    /// Both equals X | Y, so flag tests for X or Y match it.
    /// </summary>
    Both = 3,
}
