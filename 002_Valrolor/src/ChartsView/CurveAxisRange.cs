namespace Valrolor.ChartsView;

/// <summary>
/// A Y range chosen by zoom or pan for one series, kept until RestoreYAxis.
/// </summary>
internal readonly record struct CurveAxisRange(double Minimum, double Maximum);
