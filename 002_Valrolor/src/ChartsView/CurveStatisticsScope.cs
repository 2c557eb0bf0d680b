namespace Valrolor.ChartsView;

/// <summary>
/// Range of samples the curve statistics are computed on.
/// </summary>
public enum CurveStatisticsScope
{
    /// <summary>
    /// VisiblePeriod is zero, so an unset scope defaults to it.
    /// </summary>
    VisiblePeriod = 0,
    RetainedSamples = 1,
}
