namespace Valrolor.ChartsView;

/// <summary>
/// Kind of chart used to display an analysis.
/// </summary>
public enum AnalysisChartKind
{
    /// <summary>
    /// Donut is zero, so an unset kind defaults to Donut.
    /// </summary>
    Donut = 0,
    Bars = 1,
    Lines = 2,
}
