/*
 * Immutable value read from a curve series at one instant, with a flag telling whether it was
 * interpolated between samples.
 */
using System;

namespace Valrolor.ChartsView;

/// <summary>
/// Valeur lue pour un instant donné.
/// </summary>
public sealed class CurveReading
{
	public CurveSeries Series { get; }
	public DateTime Timestamp { get; }
	public double? Value { get; }
	public bool IsInterpolated { get; }

	internal CurveReading(
		CurveSeries series,
		DateTime timestamp,
		double? value,
		bool isInterpolated)
	{
		Series = series;
		Timestamp = timestamp;
		Value = value;
		IsInterpolated = isInterpolated;
	}
}
