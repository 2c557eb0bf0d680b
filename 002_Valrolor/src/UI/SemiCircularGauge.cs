/*
 * Draws a gauge from up to three half-circle strokes that open upward: a full track, a value arc
 * filled to Ratio clamped to the range 0 to 1, and an overflow arc on a wider radius for the part
 * of Ratio above 1, itself capped at one full half circle. OnRender derives the radius and center
 * from the actual size and calls DrawArc once for each stroke, in track, value, overflow order, so
 * later strokes paint over earlier ones. A NaN or infinite Ratio is drawn as zero, and each of the
 * three registered properties triggers a re-render through AffectsRender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valrolor.UI
{
    /// <summary>Gauge semi-circulaire continue, bornée et sûre aux valeurs non finies.</summary>
    public sealed class SemiCircularGauge : Control
    {
        /// <summary>
        /// Ratio is not coerced when stored; clamping and the non-finite check happen only in
        /// OnRender, so a bound value of 2.5 reads back as 2.5.
        /// </summary>
        public static readonly DependencyProperty RatioProperty = DependencyProperty.Register(nameof(Ratio), typeof(double), typeof(SemiCircularGauge), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
        [System.ComponentModel.Category("Données"), System.ComponentModel.Description("Ratio visuel ; 1 représente la capacité nominale."), System.ComponentModel.DefaultValue(0d)]
        public double Ratio { get => (double)GetValue(RatioProperty); set => SetValue(RatioProperty, value); }

        public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(SemiCircularGauge), new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));
        [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Brosse du rail nominal.")]
        public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

        public static readonly DependencyProperty OverflowBrushProperty = DependencyProperty.Register(nameof(OverflowBrush), typeof(Brush), typeof(SemiCircularGauge), new FrameworkPropertyMetadata(Brushes.IndianRed, FrameworkPropertyMetadataOptions.AffectsRender));
        [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Brosse du second arc de dépassement.")]
        public Brush OverflowBrush { get => (Brush)GetValue(OverflowBrushProperty); set => SetValue(OverflowBrushProperty, value); }

        public SemiCircularGauge()
        {
            // At this minimum size the radius formula gives min(75 − 22, 95 − 26) = 53.
            MinHeight = 95d;
            MinWidth = 150d;
            Foreground = Brushes.MediumPurple;
        }

        protected override void OnRender(DrawingContext drawing)
        {
            base.OnRender(drawing);
            // The horizontal margin of 22 covers the overflow ring's extra 15 plus half of the
            // 9-wide pen; a negative result is clamped to 0.
            double radius = Math.Max(0d, Math.Min(ActualWidth / 2d - 22d, ActualHeight - 26d));
            // Too small to draw anything, so even the track is skipped.
            if (radius < 1d) return;
            Point center = new Point(ActualWidth / 2d, ActualHeight - 8d);
            DrawArc(drawing, center, radius, 1d, TrackBrush);
            // For Ratio 1.4 the value arc is full and the overflow arc covers 0.4; for 2.5 the
            // overflow is capped at 1; for −0.3 only the track shows.
            double value = double.IsNaN(Ratio) || double.IsInfinity(Ratio) ? 0d : Math.Max(0d, Ratio);
            DrawArc(drawing, center, radius, Math.Min(1d, value), Foreground);
            if (value > 1d) DrawArc(drawing, center, radius + 15d, Math.Min(1d, value - 1d), OverflowBrush);
        }

        private static void DrawArc(DrawingContext drawing, Point center, double radius, double ratio, Brush brush)
        {
            // A zero ratio or a null brush draws nothing, so clearing one brush hides only its
            // arc.
            if (ratio <= 0d || brush == null) return;
            // The end angle is measured from the positive x axis: ratio 1 gives 0, the right end;
            // ratio 0.5 gives π/2, the top; ratio 0 would give π, the start point.
            double angle = Math.PI * (1d - ratio);
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(new Point(center.X - radius, center.Y), false, false);
                // Y is subtracted because screen Y grows downward; with a clockwise sweep from the
                // left end the arc passes over the top, and the small-arc flag suffices because
                // the sweep never exceeds 180 degrees.
                context.ArcTo(new Point(center.X + radius * Math.Cos(angle), center.Y - radius * Math.Sin(angle)), new Size(radius, radius), 0d, false, SweepDirection.Clockwise, true, false);
            }
            // Freezing makes the geometry immutable before it is handed to the drawing context.
            geometry.Freeze();
            // The fill is null so only the 9-wide stroke is drawn, with round caps at both ends.
            drawing.DrawGeometry(null, new Pen(brush, 9d) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geometry);
        }
    }
}
