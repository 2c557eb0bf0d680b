/*
 * Immutable chart data: a point holds a label, coordinates, display text, an optional tag and an
 * optional fill, and a series groups points under a name and a stroke brush. Null strings become
 * empty, a null stroke falls back to SlateBlue, and a null points argument throws.
 */
namespace Valrolor.ChartsView;

public sealed class AnalysisPoint
{
    public AnalysisPoint(string label, double x, double y, string valueText,
        object? tag = null, System.Windows.Media.Brush? fill = null)
    {
        Label = label ?? string.Empty;
        X = x;
        Y = y;
        ValueText = valueText ?? string.Empty;
        Tag = tag;
        Fill = fill;
    }

    public string Label { get; }
    public double X { get; }
    public double Y { get; }
    public string ValueText { get; }
    public object? Tag { get; }
    public System.Windows.Media.Brush? Fill { get; }
}

public sealed class AnalysisSeries
{
    public AnalysisSeries(string name, System.Windows.Media.Brush stroke,
        System.Collections.Generic.IEnumerable<AnalysisPoint> points)
    {
        Name = name ?? string.Empty;
        Stroke = stroke ?? System.Windows.Media.Brushes.SlateBlue;
        // Only the first 2048 points are kept and the rest are dropped without notice; ToArray
        // takes a snapshot, so later changes to the source sequence do not reach Points.
        Points = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(points
            ?? throw new System.ArgumentNullException(nameof(points)), 2048));
    }

    public string Name { get; }
    public System.Windows.Media.Brush Stroke { get; }
    public System.Collections.Generic.IReadOnlyList<AnalysisPoint> Points { get; }
}
