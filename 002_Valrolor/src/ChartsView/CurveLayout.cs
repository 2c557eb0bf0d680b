namespace Valrolor.ChartsView;

/// <summary>
/// How several curves share the chart area.
/// </summary>
public enum CurveLayout
{
    /// <summary>
    /// Overlay is zero, so an unset layout defaults to Overlay.
    /// </summary>
    Overlay = 0,
    Stacked = 1,
}
