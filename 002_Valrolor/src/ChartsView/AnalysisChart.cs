/*
 * Draws one of three chart kinds from host-supplied series directly in OnRender: a ring of slices
 * from the first series, grouped horizontal bars from up to four series, or value lines from up to
 * eight. Each render clears and refills a hit list of geometry, point and tooltip text in draw
 * order. Hovering, clicks and arrow keys all read that list, so input reflects the most recent
 * render. Selection is held in SelectedPoint and matched by reference; a new source resets it, and
 * every change raises SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Valrolor.ChartsView;

public sealed class AnalysisChart : Control
{
    /// <summary>
    /// Each property registered here carries AffectsRender, so setting any of them re-runs
    /// OnRender; ItemsSource and SelectedPoint also attach the change callbacks at the end of the
    /// class.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(AnalysisChartKind), typeof(AnalysisChart),
            new FrameworkPropertyMetadata(AnalysisChartKind.Bars, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable<AnalysisSeries>), typeof(AnalysisChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSourceChanged));
    public static readonly DependencyProperty SelectedPointProperty =
        DependencyProperty.Register(nameof(SelectedPoint), typeof(AnalysisPoint), typeof(AnalysisChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSelectionChanged));
    public static readonly DependencyProperty CenterTextProperty =
        DependencyProperty.Register(nameof(CenterText), typeof(string), typeof(AnalysisChart),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(AnalysisChart),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty GridBrushProperty =
        DependencyProperty.Register(nameof(GridBrush), typeof(Brush), typeof(AnalysisChart),
            new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty NegativeBrushProperty =
        DependencyProperty.Register(nameof(NegativeBrush), typeof(Brush), typeof(AnalysisChart),
            new FrameworkPropertyMetadata(Brushes.IndianRed, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Rebuilt on each render in draw order, so lookups take the last match to favour what was
    /// drawn on top.
    /// </summary>
    readonly List<(Geometry Area, AnalysisPoint Point, string Tip)> hits = new();
    /// <summary>
    /// Position in hits used by arrow keys; -1 means no current item, and clicks also set it.
    /// </summary>
    int keyboardIndex = -1;

    public AnalysisChart()
    {
        // Lets a click give the control focus so it receives the arrow and Escape keys.
        Focusable = true;
        MinHeight = 120;
        Foreground = SystemColors.ControlTextBrush;
    }

    [Category("Apparence"), Description("Anneau, barres groupées ou courbes numériques."), DefaultValue(AnalysisChartKind.Bars)]
    public AnalysisChartKind Kind { get => (AnalysisChartKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    [Category("Données"), Description("Séries immuables fournies par l'hôte."), DefaultValue(null)]
    public IEnumerable<AnalysisSeries>? ItemsSource { get => (IEnumerable<AnalysisSeries>?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    /// <summary>
    /// Drawing compares this with points by reference, so a value set from outside only highlights
    /// if it is the very instance held in ItemsSource.
    /// </summary>
    [Category("Données"), Description("Point sélectionné par clic ou par les flèches du clavier."), DefaultValue(null)]
    public AnalysisPoint? SelectedPoint { get => (AnalysisPoint?)GetValue(SelectedPointProperty); set => SetValue(SelectedPointProperty, value); }
    [Category("Apparence"), Description("Texte central de l'anneau."), DefaultValue("")]
    public string CenterText { get => (string)GetValue(CenterTextProperty); set => SetValue(CenterTextProperty, value); }
    [Category("Apparence"), Description("Texte de l'état vide."), DefaultValue("")]
    public string EmptyText { get => (string)GetValue(EmptyTextProperty); set => SetValue(EmptyTextProperty, value); }
    [Category("Apparence"), Description("Brosse du quadrillage.")]
    public Brush? GridBrush { get => (Brush?)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    [Category("Apparence"), Description("Brosse des valeurs négatives.")]
    public Brush? NegativeBrush { get => (Brush?)GetValue(NegativeBrushProperty); set => SetValue(NegativeBrushProperty, value); }

    public event EventHandler? SelectionChanged;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Cleared first so hits from an earlier layout never linger, even when the size check
        // below returns early.
        hits.Clear();
        dc.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));
        if (ActualWidth < 40 || ActualHeight < 40) return;
        dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));

        var series = (ItemsSource ?? Array.Empty<AnalysisSeries>()).Where(s => s is not null).Take(8).ToArray();
        // A point counts only with finite X and Y, and for the ring only when Y is positive; the
        // ring still reads only the first series, so data in a later series alone draws nothing.
        var hasData = series.Any(s => s.Points.Any(p => Finite(p.X) && Finite(p.Y) && (Kind != AnalysisChartKind.Donut || p.Y > 0)));
        if (!hasData)
        {
            Label(dc, EmptyText, new Point(12, ActualHeight / 2 - 8), Math.Max(12, ActualWidth - 24));
        }
        else if (Kind == AnalysisChartKind.Donut)
        {
            DrawDonut(dc, series[0]);
        }
        else if (Kind == AnalysisChartKind.Bars)
        {
            DrawBars(dc, series.Take(4).ToArray());
        }
        else DrawLines(dc, series);
        if (IsKeyboardFocused) dc.DrawRoundedRectangle(null, new Pen(Foreground, 1), new Rect(1, 1, ActualWidth - 2, ActualHeight - 2), 8, 8);
        dc.Pop();
    }

    void DrawDonut(DrawingContext dc, AnalysisSeries series)
    {
        // Only positive finite values become slices, at most 64, in source order.
        var points = series.Points.Where(p => Finite(p.Y) && p.Y > 0).Take(64).ToArray();
        if (points.Length == 0) return;
        // Scaling by the largest value before summing makes each sweep reduce to Y divided by the
        // sum of Y times a full turn. Example: values 1 and 3 give maximum 3, total 4/3, and
        // sweeps of 90 and 270 degrees.
        var maximum = points.Max(p => p.Y); var total = points.Sum(p => p.Y / maximum);
        var radius = Math.Min(ActualWidth, ActualHeight) * .43; var inner = radius * .72; var center = new Point(ActualWidth / 2, ActualHeight / 2);
        Point Arc(double a, double r) => new(center.X + Math.Cos(a) * r, center.Y + Math.Sin(a) * r);
        // Minus a quarter turn is the top of the ring, because screen Y grows downward; slices
        // then advance clockwise.
        var angle = -Math.PI / 2;
        foreach (var point in points)
        {
            var sweep = point.Y / maximum / total * Math.PI * 2;
            var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var context = geometry.Open())
            {
                // Capping just under a full turn keeps the arc's endpoints distinct, so one slice
                // covering the whole ring still draws.
                var end = angle + Math.Min(sweep, Math.PI * 2 - .000001);
                // Each slice is a closed band: outer arc clockwise, a line inward, then the inner
                // arc back counterclockwise, with the large-arc flag set past half a turn.
                context.BeginFigure(Arc(angle, radius), true, true);
                context.ArcTo(Arc(end, radius), new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise, true, false);
                context.LineTo(Arc(end, inner), true, false);
                context.ArcTo(Arc(angle, inner), new Size(inner, inner), 0, sweep > Math.PI, SweepDirection.Counterclockwise, true, false);
            }
            geometry.Freeze();
            // Outlining in the background brush separates the slices; the selected one gets a
            // width of 5.
            dc.DrawGeometry(point.Fill ?? series.Stroke, new Pen(Background ?? Brushes.White, ReferenceEquals(point, SelectedPoint) ? 5 : 2), geometry);
            hits.Add((geometry, point, $"{point.Label} · {point.ValueText}"));
            angle += sweep;
        }
        Label(dc, CenterText, new Point(center.X - inner + 4, center.Y - 16), inner * 2 - 8, 22, TextAlignment.Center);
    }

    void DrawBars(DrawingContext dc, AnalysisSeries[] series)
    {
        // Rows are the distinct labels across the given series in first-seen order, capped at 24,
        // including labels whose values are not finite.
        var labels = series.SelectMany(s => s.Points).Select(p => p.Label).Distinct().Take(24).ToArray();
        var values = series.SelectMany(s => s.Points).Where(p => Finite(p.Y)).ToArray();
        if (values.Length == 0 || labels.Length == 0) return;
        // Zero is forced into the range so the axis stays on the plot; only all-zero data gives
        // max equal to min. Example: values -5 and 15, labelWidth 100, plotWidth 200 put zero at
        // 100 + 5/20 × 200 = 150.
        var min = Math.Min(0, values.Min(p => p.Y)); var max = Math.Max(0, values.Max(p => p.Y)); if (max <= min) max = min + 1;
        var labelWidth = Math.Min(145, ActualWidth * .32); var plotWidth = Math.Max(1, ActualWidth - labelWidth - 25); double X(double value) => labelWidth + (value - min) / (max - min) * plotWidth;
        var rowHeight = (ActualHeight - 18) / labels.Length;
        dc.DrawLine(new Pen(GridBrush, 1), new Point(X(0), 4), new Point(X(0), ActualHeight - 12));
        for (int index = 0; index < labels.Length; index++)
        {
            var y = index * rowHeight + 4;
            Label(dc, labels[index], new Point(0, y + Math.Max(0, (rowHeight - 18) / 2)), labelWidth - 10, 11);
            for (int serieIndex = 0; serieIndex < series.Length; serieIndex++)
            {
                // Only the first finite point with this row's label is drawn per series; later
                // duplicates get no bar.
                var point = series[serieIndex].Points.FirstOrDefault(p => p.Label == labels[index] && Finite(p.Y));
                if (point is null) continue;
                // Row height is split among the series, clamped to 2–12 pixels, with bars 3 pixels
                // apart.
                var height = Math.Max(2, Math.Min(12, (rowHeight - 10) / series.Length));
                var rect = new Rect(Math.Min(X(0), X(point.Y)), y + serieIndex * (height + 3), Math.Max(1, Math.Abs(X(point.Y) - X(0))), height);
                var geometry = new RectangleGeometry(rect, 3, 3);
                // Fill order: the point's own brush, then NegativeBrush below zero, then the
                // series stroke.
                dc.DrawGeometry(point.Fill ?? (point.Y < 0 ? NegativeBrush : series[serieIndex].Stroke), ReferenceEquals(point, SelectedPoint) ? new Pen(Foreground, 1.5) : null, geometry);
                // The hit area is at least 6 pixels wide and one pixel taller on each side, so
                // tiny bars near zero stay clickable.
                hits.Add((new RectangleGeometry(new Rect(rect.Left, rect.Top - 1, Math.Max(6, rect.Width), rect.Height + 2)), point, $"{series[serieIndex].Name} · {point.Label} · {point.ValueText}"));
            }
        }
    }

    void DrawLines(DrawingContext dc, AnalysisSeries[] series)
    {
        var all = series.SelectMany(s => s.Points).Where(p => Finite(p.X) && Finite(p.Y)).ToArray();
        if (all.Length == 0) return;
        // X spans the finite points of all series; Y includes zero as in the bars, and a flat
        // range is widened by 1 to avoid dividing by zero.
        var xmin = all.Min(p => p.X); var xmax = all.Max(p => p.X); var ymin = Math.Min(0, all.Min(p => p.Y)); var ymax = Math.Max(0, all.Max(p => p.Y));
        if (xmax <= xmin) xmax = xmin + 1; if (ymax <= ymin) ymax = ymin + 1;
        var plot = new Rect(60, 12, Math.Max(1, ActualWidth - 80), Math.Max(1, ActualHeight - 44));
        Point Position(AnalysisPoint p) => new(plot.Left + (p.X - xmin) / (xmax - xmin) * plot.Width, plot.Bottom - (p.Y - ymin) / (ymax - ymin) * plot.Height);
        for (int index = 0; index <= 4; index++)
        {
            // Five grid lines at quarter steps, labelled with no decimals in the current culture.
            var value = ymin + (ymax - ymin) * index / 4; var y = plot.Bottom - plot.Height * index / 4;
            dc.DrawLine(new Pen(GridBrush, 1), new Point(plot.Left, y), new Point(plot.Right, y));
            Label(dc, value.ToString("N0", CultureInfo.CurrentCulture), new Point(0, y - 7), 52, 10, TextAlignment.Right);
        }
        foreach (var serie in series)
        {
            Point? previous = null;
            foreach (var point in serie.Points.OrderBy(p => p.X))
            {
                // A non-finite point clears previous, so no segment is drawn across it.
                if (!Finite(point.X) || !Finite(point.Y)) { previous = null; continue; }
                var actual = Position(point);
                if (previous is not null) dc.DrawLine(new Pen(serie.Stroke, 2.5), previous.Value, actual);
                dc.DrawEllipse(serie.Stroke, null, actual, ReferenceEquals(point, SelectedPoint) ? 5 : 2.5, ReferenceEquals(point, SelectedPoint) ? 5 : 2.5);
                // Hit circles of radius 12, larger than the dot, make points easier to target.
                hits.Add((new EllipseGeometry(actual, 12, 12), point, serie.Name + " · " + point.Label + " · " + point.ValueText));
                previous = actual;
            }
        }
        // X labels come from the first series in source order, stepping by ceil(n / 6). Example:
        // 20 points give step 4 and labels at 0, 4, 8, 12 and 16.
        var labels = series[0].Points.Where(p => Finite(p.X)).ToArray();
        for (int i = 0; i < labels.Length; i += Math.Max(1, (int)Math.Ceiling(labels.Length / 6.0)))
            Label(dc, labels[i].Label, new Point(Position(labels[i]).X - 22, plot.Bottom + 10), 65, 10);
    }

    void Label(DrawingContext dc, string? text, Point position, double width, double? size = null, TextAlignment alignment = TextAlignment.Left)
    {
        // Limited to two lines of the given width with an ellipsis; size falls back to FontSize
        // and the DPI scale is read from this element.
        var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), size ?? FontSize, Foreground ?? SystemColors.ControlTextBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = Math.Max(1, width), MaxLineCount = 2, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = alignment };
        dc.DrawText(formatted, position);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // With no match the default tuple has a null Point, which clears the tooltip and restores
        // the arrow cursor.
        var hit = hits.LastOrDefault(hit => hit.Area.FillContains(e.GetPosition(this)));
        ToolTip = hit.Point is null ? null : hit.Tip; Cursor = hit.Point is null ? Cursors.Arrow : Cursors.Hand;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e); Focus();
        // A click on empty space selects null and sets keyboardIndex to -1; the event is handled
        // only when a point was hit.
        var hit = hits.LastOrDefault(hit => hit.Area.FillContains(e.GetPosition(this)));
        keyboardIndex = hits.FindLastIndex(h => h.Area.FillContains(e.GetPosition(this)));
        SetCurrentValue(SelectedPointProperty, hit.Point); e.Handled = hit.Point is not null;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key is Key.Escape) SetCurrentValue(SelectedPointProperty, null);
        else if (hits.Count > 0 && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            // Adding hits.Count keeps a backward step non-negative before wrapping. Example: with
            // 5 hits, Right from -1 gives 0, Left from 0 gives 4.
            keyboardIndex = (keyboardIndex + (e.Key is Key.Left or Key.Up ? -1 : 1) + hits.Count) % hits.Count;
            SetCurrentValue(SelectedPointProperty, hits[keyboardIndex].Point); ToolTip = hits[keyboardIndex].Tip;
        } else return;
        // Only Escape, or an arrow with a non-empty hit list, reaches here; other keys return
        // unhandled.
        e.Handled = true;
    }

    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    static void OnSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        // The old index and selected instance refer to the previous data, so both are reset;
        // clearing the selection also fires SelectionChanged.
        var chart = (AnalysisChart)sender; chart.keyboardIndex = -1; chart.ToolTip = null; chart.SetCurrentValue(SelectedPointProperty, null);
    }
    static void OnSelectionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        => ((AnalysisChart)sender).SelectionChanged?.Invoke(sender, EventArgs.Empty);
}
