/*
 * Draws the owner's time series as stacked or overlaid bands, each with one or more value axes in
 * a column area on the left and a time axis under the last band, and turns mouse, wheel, keyboard
 * and touch input into zoom and pan. OnRender rebuilds the frames list on every pass, and every
 * hit test (FindFrame, TargetAxes, the probe) reads that list, so input only acts on the geometry
 * of the latest render. Y changes are stored per series in owner.YViewports and read back by
 * GetViewportScale on the next render. Time changes are handed to the owner through ZoomTime,
 * PanTime and related calls, and each change ends with InvalidateVisual so the new ranges get
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WindowsStack = System.Windows.Controls.StackPanel;
using StackOrientation = System.Windows.Controls.Orientation;
namespace Valrolor.ChartsView
{
    /// <summary>
    /// A child element of CurveView that draws the chart directly in OnRender instead of composing
    /// child controls, so its size, layout and input all depend on the owner's current properties.
    /// </summary>
    internal sealed class CurveSurface : FrameworkElement
    {
        private readonly CurveView owner;
        /// <summary>
        /// A value range for one axis, in the data's own units.
        /// </summary>
        private readonly struct AxisScale
        {
            internal readonly double Minimum;
            internal readonly double Maximum;

            internal AxisScale(double minimum, double maximum)
            {
                Minimum = minimum;
                Maximum = maximum;
            }
        }
        /// <summary>
        /// One band of the chart: its plot rectangle, the series drawn in it, and the axes that got
        /// a valid scale. Samples is given the dictionary built for the whole render pass, so every
        /// band shares the same sample arrays.
        /// </summary>
        private sealed class PlotFrame
        {
            internal readonly Rect Plot;
            internal readonly CurveSeries[] Series;
            internal readonly List<AxisFrame> Axes = new();
            internal Dictionary<CurveSeries, CurveSample[]> Samples = new();
            internal PlotFrame(Rect plot, CurveSeries[] series)
            {
                Plot = plot;
                Series = series;
            }
        }
        /// <summary>
        /// One value axis within a band. Scale is the range used for drawing, after any stored
        /// viewport. NaturalScale is the range that comes from data and configured limits. X is the
        /// axis line, which is the right edge of its label column.
        /// </summary>
        private sealed class AxisFrame
        {
            internal readonly CurveSeries[] Series;
            internal readonly AxisScale Scale;
            internal readonly AxisScale NaturalScale;
            internal readonly double X;
            internal AxisFrame(CurveSeries[] series, AxisScale scale, AxisScale naturalScale, double x)
            {
                Series = series; Scale = scale; NaturalScale = naturalScale; X = x;
            }
        }

        /// <summary>
        /// Width of one axis label column; the column area grows by this for each axis in the
        /// busiest band.
        /// </summary>
        private const double AxisWidth = 86;
        /// <summary>
        /// Smallest band height MeasureOverride asks for per band.
        /// </summary>
        private const double MinimumBandHeight = 96;
        /// <summary>
        /// Height kept free under the last band for time labels, and the extra hit-test depth of
        /// the last band.
        /// </summary>
        private const double TimeAxisHeight = 46;
        /// <summary>
        /// Rebuilt on every render and read by all hit testing and by the probe.
        /// </summary>
        private readonly List<PlotFrame> frames = new();
        /// <summary>
        /// StaysOpen and no hit testing, so the tooltip stays up under the pointer without taking
        /// mouse events from the surface.
        /// </summary>
        private readonly ToolTip probeTip = new() { StaysOpen = true, IsHitTestVisible = false };
        /// <summary>
        /// Position of the crosshair probe, or null when it is hidden.
        /// </summary>
        private Point? probePoint;
        /// <summary>
        /// Last pointer position; keyboard and programmatic zoom anchor on its band when no
        /// location is given.
        /// </summary>
        private Point? navigationPoint;
        /// <summary>
        /// Pointer position at the previous drag step; non-null only while a mouse drag is running.
        /// </summary>
        private Point? dragPoint;
        /// <summary>
        /// Position where the current drag or touch gesture began; its band and axis column stay
        /// the target for the whole gesture.
        /// </summary>
        private Point? gesturePoint;
        private CurveAxes dragAxes;
        private CurveAxes gestureAxes;

        internal CurveSurface(CurveView owner)
        {
            this.owner = owner;
            ClipToBounds = true;
            InitializeInput();
        }
        /// <summary>
        /// Asks for the full available width (800 when unbounded) and enough height for every
        /// stacked band plus the time axis. Example: three distinct band keys need 3 * 96 + 46 =
        /// 334. A larger available height is used as is.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var bandCount = owner.Layout == CurveLayout.Stacked
                ? owner.CurrentSeries.Where(series => series.IsVisible).Select(BandKey).Distinct().Count()
                : 1;
            var minimum = Math.Max(1, bandCount) * MinimumBandHeight + TimeAxisHeight;
            return new(double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? minimum : Math.Max(minimum, availableSize.Height));
        }
        protected override void OnRender(DrawingContext drawing)
        {
            base.OnRender(drawing);
            frames.Clear();

            // Removes stored Y viewports of series that are no longer current, so stale ranges do
            // not pile up in the dictionary.
            foreach (var series in owner.YViewports.Keys.Except(owner.CurrentSeries).ToArray()) owner.YViewports.Remove(series);

            var foreground = owner.Foreground ?? Brushes.Black;
            // Paints the whole surface first, so the area also takes mouse hits where nothing else
            // is drawn.
            drawing.DrawRectangle(owner.Background ?? Brushes.Transparent, null, new Rect(RenderSize));

            if (owner.EndTime <= owner.StartTime)
            {
                HideProbe();
                DrawText(drawing, Valrolor.Properties.ResCurveView.InvalidPeriodOrSource, 8, 8, foreground, Math.Max(1, ActualWidth - 16));
                return;
            }

            // Hidden series take no part in scales, bands, curves or the probe.
            var activeSeries = owner.CurrentSeries.Where(series => series.IsVisible).ToArray();
            if (activeSeries.Length == 0)
            {
                HideProbe();
                DrawText(drawing, Valrolor.Properties.ResCurveView.NoData, 8, 8, foreground, Math.Max(1, ActualWidth - 16));
                return;
            }

            // Samples are fetched once per render and reused for the legend, scales, curves and
            // the probe.
            var samples = activeSeries.ToDictionary(
                series => series,
                series => series.GetSamples(owner.UseHistory));
            foreach (var series in activeSeries) series.UpdateLegend(samples[series], owner.StartTime, owner.EndTime);
            // Overlay puts every visible series in one band. Otherwise series are grouped by
            // BandKey, and a series with no key gets a band of its own.
            var bands = owner.Layout == CurveLayout.Overlay
                ? new[] { activeSeries }
                : activeSeries.GroupBy(BandKey).Select(group => group.ToArray()).ToArray();
            // Within a band, series that share an AxisKey share one value axis.
            var groupedBands = bands.Select(band => band.GroupBy(AxisKey).Select(group => group.ToArray()).ToArray()).ToArray();
            // Every band uses the column width of the band with the most axes, so all plots start
            // at the same X. Example: two axes give 172.
            var axisAreaWidth = groupedBands.Max(axisGroups => axisGroups.Length) * AxisWidth;
            var plotRight = ActualWidth - axisAreaWidth - 12;
            // Example: height 400 with two bands gives (400 - 46) / 2 = 177 per band.
            var bandHeight = (ActualHeight - TimeAxisHeight) / bands.Length;
            if (plotRight < 70 || bandHeight < 72)
            {
                HideProbe();
                DrawText(drawing, Valrolor.Properties.ResCurveView.MoreSpace, 8, 8, foreground, Math.Max(1, ActualWidth - 16));
                return;
            }
            var gridPen = new Pen(foreground, 1);

            for (var bandIndex = 0; bandIndex < bands.Length; bandIndex++)
            {
                // Top is moved down 24 to leave room for the unit labels drawn 23 above the plot.
                // The width is plotRight, so the right edge lands at ActualWidth - 12. Example:
                // width 800 and one axis give a plot from 86 to 788, height 177 - 34 = 143.
                var plot = new Rect(axisAreaWidth, bandIndex * bandHeight + 24, plotRight, bandHeight - 34);
                var frame = new PlotFrame(plot, bands[bandIndex]) { Samples = samples };
                frames.Add(frame);
                var timeTicks = GetTimeTicks(owner.StartTime, owner.EndTime, plotRight).ToArray();
                if (owner.ShowGrid && owner.GridBrush != null)
                {
                    var tickPen = new Pen(owner.GridBrush, .5);
                    foreach (var tick in timeTicks)
                    {
                        var x = GetX(tick, plot);
                        drawing.DrawLine(tickPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
                    }
                }

                var axisGroups = groupedBands[bandIndex];
                for (var axisIndex = 0; axisIndex < axisGroups.Length; axisIndex++)
                {
                    var axisSeries = axisGroups[axisIndex];
                    var naturalScale = GetScale(axisSeries, samples);
                    var scale = GetViewportScale(axisSeries, naturalScale);
                    // An axis with an empty or inverted range shows a message and is not added to
                    // frame.Axes. Its series are then not drawn, cannot be zoomed by axis, and get
                    // no probe dot.
                    if (scale.Maximum <= scale.Minimum)
                    {
                        DrawText(drawing, Valrolor.Properties.ResCurveView.InvalidScale, plot.Left + 8, plot.Top + 8, foreground, plot.Width - 16);
                        continue;
                    }

                    // The first axis sits at the plot's left edge and each further one moves 86
                    // left. Example: with width 172, axis 0 is at 172 and axis 1 at 86.
                    var axisX = axisAreaWidth - axisIndex * AxisWidth;
                    frame.Axes.Add(new(axisSeries, scale, naturalScale, axisX));
                    // A single-series axis takes that series' colour so it can be matched to its
                    // curve.
                    var axisBrush = axisSeries.Length == 1 ? axisSeries[0].Stroke ?? foreground : foreground;
                    // The label lists each distinct unit once, using the legend for a series with
                    // no unit.
                    var unit = string.Join(" / ", axisSeries.Select(series => string.IsNullOrEmpty(series.Unit) ? series.Legend : series.Unit).Distinct());
                    DrawText(drawing, unit, axisX - AxisWidth + 4, plot.Top - 23, axisBrush, AxisWidth - 8);
                    drawing.DrawLine(new Pen(axisBrush, 1), new Point(axisX, plot.Top), new Point(axisX, plot.Bottom));
                    var valueTicks = GetValueTicks(scale.Minimum, scale.Maximum, plot.Height).ToArray();
                    foreach (var value in valueTicks)
                    {
                        var y = GetY(value, scale, plot);
                        // Only the first axis draws horizontal grid lines, so the lines of several
                        // axes do not overlap.
                        if (owner.ShowGrid && owner.GridBrush != null && axisIndex == 0)
                            drawing.DrawLine(new Pen(owner.GridBrush, .5), new Point(plot.Left, y), new Point(plot.Right, y));
                        drawing.DrawLine(new Pen(axisBrush, 1), new Point(axisX - 4, y), new Point(axisX, y));
                        DrawText(drawing, value.ToString("G4", CultureInfo.CurrentCulture), axisX - AxisWidth + 4, y - 8, axisBrush, AxisWidth - 10);
                    }

                    // Curves include one sample on each side of the visible time range, so the
                    // clip cuts them at the plot edges.
                    drawing.PushClip(new RectangleGeometry(plot));
                    foreach (var series in axisSeries) DrawCurve(drawing, series, samples[series], scale, plot);
                    drawing.Pop();
                }

                drawing.DrawLine(gridPen, plot.BottomLeft, plot.BottomRight);
                // Only the last band gets tick marks and time labels; the others get a separator
                // line at the band boundary.
                if (bandIndex == bands.Length - 1)
                {
                    foreach (var tick in timeTicks)
                    {
                        var x = GetX(tick, plot);
                        drawing.DrawLine(gridPen, new Point(x, plot.Bottom), new Point(x, plot.Bottom + 4));
                        var hasSubsecondTick = timeTicks.Any(time => time.Ticks % TimeSpan.TicksPerSecond != 0);
                        // Ranges of a day or more show date and minutes. Shorter ranges show
                        // milliseconds only when some tick is not on a whole second.
                        var label = owner.EndTime - owner.StartTime >= TimeSpan.FromDays(1) ? "dd/MM HH:mm"
                            : hasSubsecondTick ? "HH:mm:ss.fff" : "HH:mm:ss";
                        var labelWidth = label == "HH:mm:ss" ? 65d : 100d;
                        // The label is centred on its tick but kept between the plot's left edge
                        // and the surface's right edge.
                        var labelX = Math.Max(plot.Left, Math.Min(ActualWidth - labelWidth - 3, x - labelWidth / 2));
                        DrawText(drawing, tick.ToString(label, CultureInfo.CurrentCulture), labelX,
                            plot.Bottom + 7, foreground, labelWidth);
                    }
                }
                else drawing.DrawLine(gridPen, new Point(0, (bandIndex + 1) * bandHeight), new Point(ActualWidth, (bandIndex + 1) * bandHeight));
            }

            // When every visible series has no samples at all, a message is drawn over the first
            // plot.
            if (samples.Values.All(points => points.Length == 0))
                DrawText(drawing, Valrolor.Properties.ResCurveView.NoData, axisAreaWidth + 8, 30, foreground, plotRight - 16);
            // The probe is drawn last so the crosshair and its dots sit above the curves.
            DrawProbe(drawing);
        }
        /// <summary>
        /// A series with no AxisKey is grouped by its unit, with null counted as empty, so series
        /// of the same unit share an axis.
        /// </summary>
        private static string AxisKey(CurveSeries series) => string.IsNullOrEmpty(series.AxisKey) ? series.Unit ?? string.Empty : series.AxisKey;
        /// <summary>
        /// Returning the series itself when there is no BandKey gives that series a group of its
        /// own.
        /// </summary>
        private static object BandKey(CurveSeries series) => string.IsNullOrEmpty(series.BandKey) ? series : series.BandKey;
        /// <summary>
        /// Takes the range of non-null values from one sample before StartTime up to the first
        /// sample past EndTime. Series with a configured limit that is not NaN override it, using
        /// the lowest minimum and the highest maximum. A range with no data falls back to 0..1.
        /// </summary>
        private AxisScale GetScale(CurveSeries[] series, Dictionary<CurveSeries, CurveSample[]> samples)
        {
            var minimum = double.PositiveInfinity;
            var maximum = double.NegativeInfinity;
            foreach (var item in series)
            {
                var points = samples[item];
                var firstVisible = Array.FindIndex(points, point => point.Timestamp >= owner.StartTime);
                if (firstVisible < 0) firstVisible = points.Length;
                for (var index = Math.Max(0, firstVisible - 1); index < points.Length; index++)
                {
                    var point = points[index];
                    if (point.Value.HasValue)
                    {
                        minimum = Math.Min(minimum, point.Value.Value);
                        maximum = Math.Max(maximum, point.Value.Value);
                    }
                    if (point.Timestamp > owner.EndTime) break;
                }
            }
            if (double.IsInfinity(minimum)) { minimum = 0; maximum = 1; }
            var configuredMinimums = series.Select(item => item.Minimum).Where(value => !double.IsNaN(value)).ToArray();
            var configuredMaximums = series.Select(item => item.Maximum).Where(value => !double.IsNaN(value)).ToArray();
            if (configuredMinimums.Length > 0) minimum = configuredMinimums.Min();
            if (configuredMaximums.Length > 0) maximum = configuredMaximums.Max();
            // A flat range is widened only on sides that were not configured. Example: all values
            // 50 give spread 2.5 and the range 47.5..52.5. A configured minimum of 100 with data
            // at 50 gives 100..110. Two configured limits that are inverted stay inverted, and
            // OnRender then reports an invalid scale.
            if (maximum <= minimum)
            {
                var spread = Math.Max(1, Math.Abs(minimum) * .05);
                if (configuredMinimums.Length == 0) minimum = Math.Max(double.MinValue, maximum - spread);
                if (configuredMaximums.Length == 0) maximum = Math.Min(double.MaxValue, minimum + spread * 2);
            }
            return new(minimum, maximum);
        }
        /// <summary>
        /// Builds one StreamGeometry per series. A null value ends the current figure, so gaps stay
        /// open. Each new figure starts with a dot, so a lone sample can still be seen. Step series
        /// move across at the old value before moving to the new one.
        /// </summary>
        private void DrawCurve(DrawingContext drawing, CurveSeries series, CurveSample[] points, AxisScale scale, Rect plot)
        {
            var brush = series.Stroke ?? owner.Foreground ?? Brushes.Black;
            var geometry = new StreamGeometry();
            Point? previous = null;
            var firstVisibleIndex = Array.FindIndex(points, point => point.Timestamp >= owner.StartTime);
            if (firstVisibleIndex < 0) firstVisibleIndex = points.Length;
            using (var context = geometry.Open())
            {
                for (var index = Math.Max(0, firstVisibleIndex - 1); index < points.Length; index++)
                {
                    var point = points[index];
                    if (!point.Value.HasValue) { previous = null; continue; }
                    var next = new Point(GetX(point.Timestamp, plot), GetY(point.Value.Value, scale, plot));
                    if (previous.HasValue)
                    {
                        if (series.UsesSteps) context.LineTo(new Point(next.X, previous.Value.Y), true, false);
                        context.LineTo(next, true, false);
                    }
                    else
                    {
                        context.BeginFigure(next, false, false);
                        drawing.DrawEllipse(brush, null, next, Math.Max(1.5, series.StrokeThickness), Math.Max(1.5, series.StrokeThickness));
                    }
                    previous = next;
                    if (point.Timestamp > owner.EndTime) break;
                }
                // A step series holds its last value out to the plot's right edge.
                if (series.UsesSteps && previous.HasValue && previous.Value.X < plot.Right)
                    context.LineTo(new Point(plot.Right, previous.Value.Y), true, false);
            }
            // Frozen geometry cannot be changed any more, so the drawing context can use it as is.
            geometry.Freeze();
            drawing.DrawGeometry(null, new Pen(brush, series.StrokeThickness), geometry);
        }
        /// <summary>
        /// Linear in ticks. Example: a 10 s range, a time 2.5 s in, and a plot starting at 86 with
        /// width 702 give 86 + 0.25 * 702 = 261.5.
        /// </summary>
        private double GetX(DateTime time, Rect plot) =>
            plot.Left + (double)(time.Ticks - owner.StartTime.Ticks) / (owner.EndTime.Ticks - owner.StartTime.Ticks) * plot.Width;
        /// <summary>
        /// Values and limits are divided by the larger limit magnitude (at least 1) before
        /// subtracting, so ranges near double.MaxValue do not overflow to infinity. The result is
        /// clamped to ±10000 plot heights so far-off values still give finite coordinates. Example:
        /// scale 0..100, value 25, bottom 200 and height 100 give 175.
        /// </summary>
        private static double GetY(double value, AxisScale scale, Rect plot)
        {
            var magnitude = Math.Max(1, Math.Max(Math.Abs(scale.Minimum), Math.Abs(scale.Maximum)));
            var normalized = (value / magnitude - scale.Minimum / magnitude)
                / (scale.Maximum / magnitude - scale.Minimum / magnitude);
            return plot.Bottom - Math.Max(-10000, Math.Min(10000, normalized)) * plot.Height;
        }
        /// <summary>
        /// With a fixed division count, ticks are spread evenly including both ends. The count is
        /// capped at the range in ticks, and decimal keeps range * index from overflowing.
        /// </summary>
        private IEnumerable<DateTime> GetTimeTicks(DateTime start, DateTime end, double width)
        {
            var range = end.Ticks - start.Ticks;
            if (owner.TimeDivisionCount > 0)
            {
                var count = (int)Math.Min(owner.TimeDivisionCount, range);
                for (var index = 0; index <= count; index++) yield return new(start.Ticks + (long)((decimal)range * index / count), start.Kind);
                yield break;
            }
            // Aims at one tick per 110 pixels, kept between 2 and 12. Example: width 702 over one
            // hour gives about 5.64e9 ticks per division, and the first table entry at or above
            // that is 6,000,000,000 ticks, which is ten minutes.
            var ideal = range / Math.Max(2d, Math.Min(12d, width / 110));
            var automatic = new[] { 10000L, 100000L, 1000000L, 2500000L, 5000000L,
                10000000L, 20000000L, 50000000L, 100000000L, 150000000L, 300000000L,
                600000000L, 1200000000L, 3000000000L, 6000000000L, 9000000000L,
                18000000000L, 36000000000L, 72000000000L, 216000000000L, 432000000000L,
                864000000000L, 1728000000000L, 6048000000000L, 25920000000000L,
                77760000000000L, 315360000000000L }.FirstOrDefault(interval => interval >= ideal);
            // Ideal steps past the end of the table fall back to a 1-2-5 step.
            if (automatic == 0) automatic = Math.Max(1, (long)NiceStep(ideal));
            // A visible interval must not consume the fixed tick budget before the range is exhausted.
            // Keep the visual spacing while enlarging the step if the interval is much finer than range/200.
            var step = owner.TimeDivision == TimeSpan.Zero ? automatic : owner.TimeDivision.Ticks;
            // Example: a one-day range with a one-second TimeDivision raises the step to range /
            // 200, which is 432 seconds.
            step = Math.Max(step, Math.Max(1, range / 200));
            // The first tick is the first multiple that is not before the visible start.
            var tickValue = start.Ticks - start.Ticks % step;
            // The checks are written as differences so tickValue + step is only computed when the
            // sum stays within end, which keeps the long addition from overflowing.
            if (tickValue < start.Ticks && step <= end.Ticks - tickValue) tickValue += step;
            // At most 201 ticks are produced.
            for (var count = 0L; tickValue <= end.Ticks && count <= 200; count++, tickValue += step)
            {
                if (tickValue >= start.Ticks) yield return new(tickValue, start.Kind);
                if (step > end.Ticks - tickValue) break;
            }
        }
        /// <summary>
        /// With a fixed division count, values are interpolated between the limits and repeats are
        /// dropped, which happens when the limits are so close that interpolation gives the same
        /// double twice.
        /// </summary>
        private IEnumerable<double> GetValueTicks(double minimum, double maximum, double height)
        {
            if (owner.ValueDivisionCount > 0)
            {
                double? previous = null;
                for (var index = 0; index <= owner.ValueDivisionCount; index++)
                {
                    var ratio = (double)index / owner.ValueDivisionCount;
                    var value = minimum * (1d - ratio) + maximum * ratio;
                    if (previous != value) { yield return value; previous = value; }
                }
                yield break;
            }
            var range = maximum - minimum;
            // When the span overflows, the interpolation below would not work, so only the two
            // limits and zero are shown. A span near zero shows just the two limits.
            if (double.IsInfinity(range)) { yield return minimum; yield return 0; yield return maximum; yield break; }
            if (range <= double.Epsilon * 200) { yield return minimum; yield return maximum; yield break; }
            // Automatic steps aim at one label per 45 pixels, kept between 2 and 10. Example:
            // range 0..100 and height 143 give 31.4, which NiceStep turns into 50, so the labels
            // are 0, 50 and 100.
            var step = owner.ValueDivision > 0 ? owner.ValueDivision : NiceStep(range / Math.Max(2, Math.Min(10, height / 45)));
            step = Math.Max(step, range / 200d);
            // Starts at the first multiple of step at or above the minimum.
            var first = Math.Ceiling(minimum / step) * step;
            for (var index = 0; index <= 200; index++)
            {
                var value = first + index * step;
                if (value > maximum || double.IsInfinity(value)) break;
                // Snaps rounding leftovers such as 5.55e-17, from -0.3 + 3 * 0.1, to an exact
                // zero.
                yield return Math.Abs(value) < step * 1.0e-10 ? 0d : value;
            }
        }
        /// <summary>
        /// Rounds up to 1, 2 or 5 times a power of ten. Example: 31.4 becomes 50 and 0.013 becomes
        /// 0.02. Zero, negative and NaN input give 1.
        /// </summary>
        private static double NiceStep(double value)
        {
            if (value <= 0 || double.IsNaN(value)) return 1;
            var exponent = Math.Pow(10, Math.Floor(Math.Log10(value)));
            var fraction = value / exponent;
            return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * exponent;
        }
        /// <summary>
        /// Draws a single line in the owner's font, cut with an ellipsis at the given width.
        /// </summary>
        private void DrawText(DrawingContext drawing, string text, double x, double y, Brush brush, double width)
        {
            var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture,
                owner.FlowDirection, new Typeface(owner.FontFamily, owner.FontStyle, owner.FontWeight, owner.FontStretch),
                owner.FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = Math.Max(1, width), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            drawing.DrawText(formatted, new(x, y));
        }

        /// <summary>
        /// False until a render has produced at least one axis with a valid scale. Navigation needs
        /// this because FindFrame and DefaultNavigationPoint read frames.
        /// </summary>
        internal bool HasNavigationFrames => frames.Any(frame => frame.Axes.Count > 0);
        private void InitializeInput()
        {
            // Focus is needed for keyboard navigation, and manipulation events are needed for
            // touch zoom and pan.
            Focusable = true;
            Cursor = Cursors.Cross;
            IsManipulationEnabled = true;
            // Relative placement makes the tooltip offsets set in DrawProbe count from the
            // surface's top-left corner.
            probeTip.Placement = PlacementMode.Relative;
            probeTip.PlacementTarget = this;
            // Marks bring-into-view requests as handled so they stop routing, and focusing the
            // surface does not make an enclosing scroll viewer jump.
            RequestBringIntoView += (_, args) => args.Handled = true;
            IsVisibleChanged += (_, _) => { if (!IsVisible) DisconnectInput(); };
        }
        /// <summary>
        /// Ends any drag or gesture and hides the probe. It also runs when the surface becomes
        /// hidden, so no capture outlives visibility.
        /// </summary>
        internal void DisconnectInput()
        {
            HideProbe();
            dragPoint = null;
            gesturePoint = null;
            if (IsMouseCaptured) ReleaseMouseCapture();
            ReleaseAllTouchCaptures();
            Cursor = Cursors.Cross;
        }
        /// <summary>
        /// The first series in the group that has a stored viewport decides the range.
        /// TransformYAxis writes the same range to every series of an axis, so they agree.
        /// </summary>
        private AxisScale GetViewportScale(CurveSeries[] series, AxisScale natural)
        {
            foreach (var item in series)
                if (owner.YViewports.TryGetValue(item, out var range))
                    return new(range.Minimum, range.Maximum);
            return natural;
        }
        /// <summary>
        /// Works in the same magnitude-scaled units as GetY. A factor above 1 narrows the range
        /// around the point at fraction anchor (0 bottom, 1 top). The translation shifts the range
        /// by a fraction of the new span. Example: 0..100 with factor 2 and anchor 0.5 becomes
        /// 25..75; factor 1 with translation 0.1 becomes 10..110.
        /// </summary>
        private void TransformYAxis(AxisFrame axis, double factor, double anchor, double translation)
        {
            var scale = GetViewportScale(axis.Series, axis.NaturalScale);
            var magnitude = Math.Max(1, Math.Max(Math.Abs(scale.Minimum), Math.Abs(scale.Maximum)));
            var minimum = scale.Minimum / magnitude;
            var maximum = scale.Maximum / magnitude;
            var pivot = minimum * (1 - anchor) + maximum * anchor;
            var normalizedMinimum = pivot + (minimum - pivot) / factor;
            var normalizedMaximum = pivot + (maximum - pivot) / factor;
            var span = (maximum - minimum) / factor;
            var translatedMinimum = (normalizedMinimum + span * translation) * magnitude;
            var translatedMaximum = (normalizedMaximum + span * translation) * magnitude;
            // A result that is not finite or has collapsed is dropped, so the previous viewport
            // stays.
            if (double.IsNaN(translatedMinimum) || double.IsNaN(translatedMaximum)
                || double.IsInfinity(translatedMinimum) || double.IsInfinity(translatedMaximum)
                || translatedMaximum <= translatedMinimum) return;
            foreach (var series in axis.Series) owner.YViewports[series] = new(translatedMinimum, translatedMaximum);
        }
        /// <summary>
        /// Centre of the band last pointed at, or of the first band. Callers first check
        /// HasNavigationFrames, so frames[0] exists.
        /// </summary>
        private Point DefaultNavigationPoint()
        {
            var frame = navigationPoint is { } remembered ? FindFrame(remembered) : null;
            frame ??= frames[0];
            var plot = frame.Plot;
            return new Point(plot.Left + plot.Width / 2, plot.Top + plot.Height / 2);
        }
        /// <summary>
        /// A band's hit zone reaches 24 above its plot for the unit labels and 10 below it. The
        /// last band instead reaches down over the time labels. Points outside the surface width
        /// match no band.
        /// </summary>
        private PlotFrame? FindFrame(Point point)
        {
            if (point.X < 0 || point.X > ActualWidth) return null;
            return frames.FirstOrDefault(frame => point.Y >= frame.Plot.Top - 24
                && point.Y < frame.Plot.Bottom + (frame == frames[^1] ? TimeAxisHeight : 10));
        }
        /// <summary>
        /// A point inside the plot or to its right targets all the band's axes. A point in an axis
        /// column targets only that axis. Anywhere else targets none.
        /// </summary>
        private static IEnumerable<AxisFrame> TargetAxes(PlotFrame frame, Point point)
        {
            if (point.X >= frame.Plot.Left) return frame.Axes;
            var axis = frame.Axes.FirstOrDefault(item => point.X >= item.X - AxisWidth && point.X <= item.X);
            return axis is null ? Enumerable.Empty<AxisFrame>() : new[] { axis };
        }
        /// <summary>
        /// Shift plus Ctrl picks both axes, Shift alone picks Y and Ctrl alone picks X, and these
        /// choices are made without looking at InteractionAxes. Without modifiers, the axis columns
        /// give Y, the area below the plot gives X, and the plot itself gives the owner's
        /// InteractionAxes.
        /// </summary>
        private CurveAxes SelectAxes(Point point, ModifierKeys modifiers)
        {
            if (owner.InteractionAxes == CurveAxes.None) return CurveAxes.None;
            var shift = (modifiers & ModifierKeys.Shift) != 0;
            var control = (modifiers & ModifierKeys.Control) != 0;
            if (shift || control) return shift && control ? CurveAxes.Both : shift ? CurveAxes.Y : CurveAxes.X;
            var frame = FindFrame(point);
            if (frame is not null)
            {
                if (point.X < frame.Plot.Left) return CurveAxes.Y;
                if (point.Y > frame.Plot.Bottom) return CurveAxes.X;
            }
            return owner.InteractionAxes;
        }
        /// <summary>
        /// The anchor is the pointer's place in the plot, as a fraction from the bottom for Y and
        /// from the left for time. It is clamped to 0..1, so a point over the axis columns or time
        /// labels anchors at the nearest edge.
        /// </summary>
        internal void ZoomView(double xFactor, double yFactor, Point? location)
        {
            if (!HasNavigationFrames) return;
            var point = location ?? DefaultNavigationPoint();
            var frame = FindFrame(point);
            if (frame is null) return;
            if (yFactor != 1)
            {
                var anchor = Clamp((frame.Plot.Bottom - point.Y) / frame.Plot.Height, 0, 1);
                foreach (var axis in TargetAxes(frame, point)) TransformYAxis(axis, yFactor, anchor, 0);
            }
            if (xFactor != 1) owner.ZoomTime(xFactor, Clamp((point.X - frame.Plot.Left) / frame.Plot.Width, 0, 1));
            InvalidateVisual();
        }
        /// <summary>
        /// Y panning moves the targeted axes by a fraction of their span. Time panning is always
        /// passed to the owner, even when xFraction is zero.
        /// </summary>
        internal void PanView(double xFraction, double yFraction, Point? location)
        {
            if (!HasNavigationFrames) return;
            var point = location ?? DefaultNavigationPoint();
            var frame = FindFrame(point);
            if (frame is null) return;
            if (yFraction != 0) foreach (var axis in TargetAxes(frame, point)) TransformYAxis(axis, 1, .5, yFraction);
            owner.PanTime(xFraction);
            InvalidateVisual();
        }
        /// <summary>
        /// Works on one manipulation delta. The scale per delta is clamped to 0.1..10 and is only
        /// used on the selected axes. The zoom origin is clamped into the plot, except that a
        /// gesture that began over an axis column keeps that X, so TargetAxes still picks that
        /// single axis.
        /// </summary>
        private void ApplyGesture(Point origin, Vector scale, Vector translation, CurveAxes axes, Point target)
        {
            if (!IsFinite(origin.X) || !IsFinite(origin.Y) || !IsFinite(translation.X) || !IsFinite(translation.Y)) return;
            var frame = FindFrame(target);
            if (frame is null) return;
            var factorX = (axes & CurveAxes.X) != 0 && IsFinite(scale.X) && scale.X > 0 ? Clamp(scale.X, .1, 10) : 1;
            var factorY = (axes & CurveAxes.Y) != 0 && IsFinite(scale.Y) && scale.Y > 0 ? Clamp(scale.Y, .1, 10) : 1;
            var clampedOrigin = new Point(Clamp(origin.X, frame.Plot.Left, frame.Plot.Right), Clamp(origin.Y, frame.Plot.Top, frame.Plot.Bottom));
            if (target.X < frame.Plot.Left) clampedOrigin.X = target.X;
            ZoomView(factorX, factorY, clampedOrigin);
            // Translation is turned into plot fractions with the same signs as the mouse drag, and
            // the start point is used for band and axis selection.
            PanView((axes & CurveAxes.X) != 0 ? -translation.X / frame.Plot.Width : 0,
                (axes & CurveAxes.Y) != 0 ? translation.Y / frame.Plot.Height : 0, target);
        }
        /// <summary>
        /// Always records the pointer for later default navigation. The probe is shown only inside
        /// a plot, when the owner enables the cursor, and while no drag is running.
        /// </summary>
        private void UpdateProbe(Point point)
        {
            navigationPoint = point;
            var frame = FindFrame(point);
            if (!owner.IsCursorEnabled || frame == null || !frame.Plot.Contains(point) || dragPoint.HasValue)
            { HideProbe(); return; }
            probePoint = point;
            InvalidateVisual();
        }
        /// <summary>
        /// Redraws only when something was actually shown. OnRender itself calls this method, and
        /// an unconditional InvalidateVisual would ask for a new render on every pass.
        /// </summary>
        private void HideProbe()
        {
            var wasVisible = probePoint.HasValue || probeTip.IsOpen;
            probePoint = null;
            probeTip.IsOpen = false;
            if (wasVisible) InvalidateVisual();
        }
        /// <summary>
        /// Turns the pointer X into a time, draws a dashed line through every band at that X, and
        /// puts a dot on each series whose reading falls inside its plot. The tooltip lists only
        /// the series of the band under the pointer.
        /// </summary>
        private void DrawProbe(DrawingContext drawing)
        {
            if (!owner.IsCursorEnabled || probePoint is not { } point || dragPoint.HasValue || owner.EndTime <= owner.StartTime) { probeTip.IsOpen = false; return; }
            var frame = FindFrame(point);
            if (frame is null || !frame.Plot.Contains(point)) { probeTip.IsOpen = false; return; }
            var visibleDuration = owner.EndTime.Ticks - owner.StartTime.Ticks;
            var timeRatio = Clamp((point.X - frame.Plot.Left) / frame.Plot.Width, 0, 1);
            // Decimal keeps the duration times ratio product precise and free of overflow on large
            // tick counts.
            var time = new DateTime(owner.StartTime.Ticks + (long)(visibleDuration * (decimal)timeRatio), owner.StartTime.Kind);
            var pen = new Pen(owner.CursorBrush ?? owner.Foreground ?? Brushes.DimGray, 1) { DashStyle = DashStyles.Dash };
            foreach (var selectedFrame in frames)
            {
                drawing.DrawLine(pen, new Point(point.X, selectedFrame.Plot.Top), new Point(point.X, selectedFrame.Plot.Bottom));
                foreach (var series in selectedFrame.Series)
                {
                    var reading = owner.ReadSeries(series, time, selectedFrame.Samples[series]);
                    // A series whose axis was skipped for an invalid scale finds no axis here and
                    // gets no dot.
                    var axisScale = selectedFrame.Axes.FirstOrDefault(candidate => candidate.Series.Contains(series));
                    if (reading.Value is { } value && axisScale is not null)
                    {
                        var y = GetY(value, axisScale.Scale, selectedFrame.Plot);
                        if (y >= selectedFrame.Plot.Top && y <= selectedFrame.Plot.Bottom)
                            drawing.DrawEllipse(owner.Background ?? Brushes.White, new Pen(series.Stroke ?? pen.Brush, 1.5), new Point(point.X, y), 3, 3);
                    }
                }
            }
            var panel = new WindowsStack();
            panel.Children.Add(new TextBlock { Text = time.ToString("d", CultureInfo.CurrentCulture) + " " + time.ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture), FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 4) });
            foreach (var series in frame.Series)
            {
                var reading = owner.ReadSeries(series, time, frame.Samples[series]);
                var row = new WindowsStack { Orientation = StackOrientation.Horizontal };
                row.Children.Add(new Rectangle { Fill = series.Stroke ?? owner.Foreground, Width = 16, Height = 3, Margin = new(0, 0, 6, 0) });
                // A dash stands in for a reading with no value.
                row.Children.Add(new TextBlock { Text = series.Legend + " : " + (reading.Value?.ToString("G6", CultureInfo.CurrentCulture) ?? "—") + (string.IsNullOrEmpty(series.Unit) ? string.Empty : " " + series.Unit) });
                panel.Children.Add(row);
            }
            probeTip.Content = panel;
            probeTip.HorizontalOffset = point.X + 14;
            probeTip.VerticalOffset = point.Y + 18;
            // The tooltip is opened only while the mouse is over a visible surface.
            probeTip.IsOpen = IsMouseOver && IsVisible;
        }
        private static double Clamp(double value, double minimum, double maximum) => Math.Max(minimum, Math.Min(maximum, value));
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// During a drag, each move pans by the distance from the previous position. The band is
        /// found from the gesture's start point, so it stays the same even when the pointer leaves
        /// it. Example: a 70-pixel move to the right over a 702-wide plot pans time by -0.0997.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var point = e.GetPosition(this);
            if (dragPoint is { } previous && IsMouseCaptured)
            {
                var frame = FindFrame(gesturePoint ?? previous);
                if (frame is not null)
                {
                    var delta = point - previous;
                    var xFraction = (dragAxes & CurveAxes.X) != 0 ? -delta.X / frame.Plot.Width : 0;
                    var yFraction = (dragAxes & CurveAxes.Y) != 0 ? delta.Y / frame.Plot.Height : 0;
                    PanView(xFraction, yFraction, gesturePoint ?? previous); dragPoint = point;
                }
                e.Handled = true;
            }
            else UpdateProbe(point);
        }
        protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); HideProbe(); }
        /// <summary>
        /// Starts a drag only for left or middle presses over a band. The axes are chosen once, at
        /// the press, from the modifier keys held then, and the drag is dropped if the mouse cannot
        /// be captured.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            var point = e.GetPosition(this);
            if (e.ChangedButton is not (MouseButton.Left or MouseButton.Middle) || FindFrame(point) is null) return;
            Focus();
            navigationPoint = point;
            dragAxes = SelectAxes(point, Keyboard.Modifiers);
            if (dragAxes == CurveAxes.None || !CaptureMouse()) return;
            dragPoint = point;
            gesturePoint = point;
            Cursor = Cursors.SizeAll;
            HideProbe();
            e.Handled = true;
        }
        /// <summary>
        /// Ends the drag and puts the probe back at the release point.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (!dragPoint.HasValue || e.ChangedButton is not (MouseButton.Left or MouseButton.Middle)) return;
            dragPoint = null;
            gesturePoint = null;
            ReleaseMouseCapture();
            Cursor = Cursors.Cross;
            UpdateProbe(e.GetPosition(this));
            e.Handled = true;
        }
        /// <summary>
        /// Capture can also be lost without a button release, for example when another element
        /// takes it. Clearing dragPoint makes later moves update the probe instead of panning.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            dragPoint = null;
            Cursor = Cursors.Cross;
        }
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var point = e.GetPosition(this);
            if (FindFrame(point) is null) return;
            var axes = SelectAxes(point, Keyboard.Modifiers);
            if (axes == CurveAxes.None) return;
            Focus();
            navigationPoint = point;
            // One wheel notch of 120 zooms by 1.2, and input is limited to ten notches. Example:
            // +120 gives 1.2 and -240 gives 1 / 1.44, about 0.694.
            var factor = Math.Pow(1.2, Clamp(e.Delta / 120.0, -10, 10));
            ZoomView((axes & CurveAxes.X) != 0 ? factor : 1,
                (axes & CurveAxes.Y) != 0 ? factor : 1, point);
            UpdateProbe(point);
            e.Handled = true;
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            HandleNavigationKey(e);
        }

        /// <summary>
        /// Internal so the owner can pass keys to it as well. It returns true when a key was used.
        /// The Home test sits outside the Ctrl check, so Home restores both axes without Ctrl.
        /// Arrows pan by a tenth only on axes that InteractionAxes allows.
        /// </summary>
        internal bool HandleNavigationKey(KeyEventArgs e)
        {
            if (!HasNavigationFrames) return false;
            var control = (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0;
            if (control && (e.Key == Key.OemPlus || e.Key == Key.Add || e.Key == Key.OemMinus || e.Key == Key.Subtract))
            { owner.Zoom(e.Key == Key.OemPlus || e.Key == Key.Add ? 1.2 : 1 / 1.2, owner.InteractionAxes); }
            else if (control && (e.Key == Key.D0 || e.Key == Key.NumPad0) || e.Key == Key.Home)
            { owner.RestoreXAxis(); owner.RestoreYAxis(); }
            else if ((owner.InteractionAxes & CurveAxes.X) != 0 && (e.Key == Key.Left || e.Key == Key.Right))
            { owner.Pan(e.Key == Key.Left ? -.1 : .1, 0); }
            else if ((owner.InteractionAxes & CurveAxes.Y) != 0 && (e.Key == Key.Up || e.Key == Key.Down))
            { owner.Pan(0, e.Key == Key.Up ? .1 : -.1); }
            else if (e.Key == Key.End) owner.GoLive();
            else return false;
            e.Handled = true; return true;
        }
        /// <summary>
        /// The gesture origin is the average of all contact points. The gesture is cancelled
        /// outside every band or when the owner allows no interaction. The axes are picked without
        /// modifiers because touch has none.
        /// </summary>
        protected override void OnManipulationStarting(ManipulationStartingEventArgs e)
        {
            base.OnManipulationStarting(e);
            var points = e.Manipulators.Select(contact => contact.GetPosition(this)).ToArray();
            var origin = points.Length == 0 ? new Point() : new Point(points.Average(item => item.X), points.Average(item => item.Y));
            if (FindFrame(origin) is null || owner.InteractionAxes == CurveAxes.None) { e.Cancel(); return; }
            Focus();
            navigationPoint = origin; gesturePoint = origin; gestureAxes = SelectAxes(origin, ModifierKeys.None);
            e.ManipulationContainer = this; e.Mode = ManipulationModes.TranslateX | ManipulationModes.TranslateY | ManipulationModes.Scale;
            HideProbe(); e.Handled = true;
        }
        protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
        {
            base.OnManipulationDelta(e);
            // Inertia is completed at once, so motion stops when the fingers lift. Every delta
            // uses the start point for band and axis selection.
            if (e.IsInertial) e.Complete();
            else if (gesturePoint.HasValue) ApplyGesture(e.ManipulationOrigin, e.DeltaManipulation.Scale, e.DeltaManipulation.Translation, gestureAxes, gesturePoint.Value);
            e.Handled = true;
        }
        protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            base.OnManipulationCompleted(e);
            // Clearing the start point makes any further delta do nothing.
            gesturePoint = null;
            e.Handled = true;
        }
    }
}
