/*
 * Turns the dependency property values into the look of the template parts: ring strokes and
 * opacities, the ring and arc shadows, the spot fills, spot visibility, and which storyboard runs.
 * RefreshVisualStates is the single entry point, called by the Loaded handler and most property
 * callbacks, and it does nothing until the template is applied. Order matters: brushes first, then
 * visibility, then animations, because the firefly rotation starts only when UpdateSpotVisibility
 * has just shown the firefly. The second block holds the handlers and callbacks, which clamp
 * out-of-range values before refreshing. Exceptions are passed to LogVisualStateError.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Valrolor;
using Valrolor.Controls;

namespace Valrolor.UI
{
    /// <summary>
    /// Bouton avec anneau lumineux, clignotement, spot rotatif et chanfrein pour les boutons processus ou caméras.
    /// </summary>
    public partial class IndicatorButton
    {

        private void RefreshVisualStates()
        {
            // There is nothing to update before OnApplyTemplate has found the parts. The flag is
            // set there just before that method's own refresh call.
            if (!isTemplateApplied)
            {
                return;
            }

            try
            {
                ApplyLightState();
                UpdateSpotVisibility();
                UpdateSpotAnimations();
            }
            catch (Exception ex)
            {
                LogVisualStateError(ex);
            }
        }

        private void ApplyLightState()
        {
            // Brushes are cloned with their current values so later edits and derived brushes stay
            // off the property values and the shared defaults.
            Brush activeBrush = LightOnBrush?.CloneCurrentValue() ?? Controls.IndicatorButtonBrushes.DefaultOnBrush.CloneCurrentValue();
            Brush inactiveBrush = LightOffBrush?.CloneCurrentValue() ?? Controls.IndicatorButtonBrushes.DefaultOffBrush.CloneCurrentValue();

            ApplyRingBrushes(activeBrush, inactiveBrush);
            UpdateSpotBrushes(activeBrush);

            // While blinking, the shadow takes the active colour at once and the storyboard drives
            // the ring opacities. Otherwise the blink is stopped, which resets the opacities, and
            // the shadow shows only when the light is on.
            if (IsBlinking)
            {
                UpdateRingShadowAppearance(activeBrush, true);
                EnsureBlinkStoryboard(BlinkInterval, activeBrush, inactiveBrush);
                StartBlinkStoryboard();
            }
            else
            {
                StopBlinkStoryboard();
                Brush visibleBrush = IsLightOn ? activeBrush : inactiveBrush;
                UpdateRingShadowAppearance(visibleBrush, IsLightOn);
            }
        }

        /// <summary>
        /// Both rings must be Shape instances or neither is changed. When blinking, the opacities
        /// set here are replaced by the blink storyboard.
        /// </summary>
        private void ApplyRingBrushes(Brush activeBrush, Brush inactiveBrush)
        {
            if (ringOn is not Shape activeRing)
            {
                return;
            }

            if (ringOff is not Shape inactiveRing)
            {
                return;
            }

            activeRing.Stroke = activeBrush;
            inactiveRing.Stroke = inactiveBrush;

            activeRing.Opacity = IsLightOn ? 1d : 0d;
            inactiveRing.Opacity = IsLightOn ? 0d : 1d;
        }

        private void UpdateSpotBrushes(Brush activeBrush)
        {
            UpdateFireflyBrush(activeBrush);
            UpdateSolidArcBrush(activeBrush);
        }

        private void UpdateFireflyBrush(Brush activeBrush)
        {
            if (spotLight == null || spotBlur == null)
            {
                return;
            }

            // The blur ellipse gets its own copy, so the two fills are separate brush instances.
            RadialGradientBrush brush = CreateFireflyBrush(activeBrush);
            spotLight.Fill = brush;
            spotBlur.Fill = brush.CloneCurrentValue();
        }

        private void UpdateSolidArcBrush(Brush activeBrush)
        {
            if (solidArc == null)
            {
                return;
            }

            Brush solidBrush = CreateArcBrush(activeBrush);
            solidArc.ArcColor = solidBrush;

            // The arc shadow colour follows the highlight colour of the active brush.
            if (arcShadowEffect != null)
            {
                DropShadowEffect effect = EnsureMutableEffect(arcShadowEffect);
                effect.Color = ExtractHighlightColor(activeBrush);
            }
        }

        /// <summary>
        /// Builds a centred radial glow from the brightest colours of the source. Stops are ranked
        /// by R+G+B and at most three are kept, at offsets 0, 0.8 and 1. For stops summing to 300,
        /// 600, 150 and 450, the 600, 450 and 300 colours are kept in that order. A non-gradient
        /// brush, or one without stops, gives the highlight colour fading to half its alpha, for
        /// example 255 to 127.
        /// </summary>
        private static RadialGradientBrush CreateFireflyBrush(Brush source)
        {
            var brush = new RadialGradientBrush
            {
                RadiusX = 0.5,
                RadiusY = 0.5,
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5)
            };

            if (source is GradientBrush gradientBrush && gradientBrush.GradientStops.Count > 0)
            {
                var orderedStops = gradientBrush.GradientStops
                    .Select(stop => new
                    {
                        Stop = stop,
                        Score = stop.Color.R + stop.Color.G + stop.Color.B
                    })
                    .OrderByDescending(item => item.Score)
                    .Take(3)
                    .ToArray();

                for (int i = 0; i < orderedStops.Length; i++)
                {
                    double offset = i switch
                    {
                        0 => 0d,
                        1 => 0.8,
                        _ => 1d
                    };

                    brush.GradientStops.Add(new GradientStop(orderedStops[i].Stop.Color, offset));
                }

                if (brush.GradientStops.Count > 0)
                {
                    return brush;
                }
            }

            Color color = ExtractHighlightColor(source);
            brush.GradientStops.Add(new GradientStop(color, 0d));
            brush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb((byte)(color.A / 2), color.R, color.G, color.B), 1d));
            return brush;
        }

        /// <summary>
        /// A radial source is cloned, and any other gradient has its stops copied into a new
        /// centred radial brush; both are then sized in pixels. A solid colour is copied, and any
        /// other brush becomes a solid highlight colour.
        /// </summary>
        private Brush CreateArcBrush(Brush source)
        {

            if (source is RadialGradientBrush radial)
            {
                var clone = radial.CloneCurrentValue();
                ConfigureArcBrush(clone);
                return clone;
            }

            if (source is GradientBrush gradient)
            {
                var radialClone = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.5),
                    Center = new Point(0.5, 0.5)
                };

                foreach (GradientStop stop in gradient.GradientStops)
                {
                    radialClone.GradientStops.Add(stop.Clone());
                }

                ConfigureArcBrush(radialClone);

                return radialClone;
            }

            if (source is SolidColorBrush solidColorBrush)
            {
                return new SolidColorBrush(solidColorBrush.Color);
            }

            var color = ExtractHighlightColor(source);
            return new SolidColorBrush(color);
        }

        /// <summary>
        /// Switches the brush to absolute pixel mapping, with its centre and radii at half the
        /// diameter: a diameter of 80 gives radius 40 and centre (40, 40). The diameter comes from
        /// the arc's SizeCircle, else from the control's size. If neither is positive, the brush
        /// keeps its relative mapping.
        /// </summary>
        private void ConfigureArcBrush(RadialGradientBrush brush)
        {
            double diameter = 0d;
            if (solidArc != null && solidArc.SizeCircle > 0)
            {
                diameter = solidArc.SizeCircle;
            }

            if (diameter <= 0)
            {
                diameter = GetRenderDiameter();
            }

            if (diameter <= 0)
            {
                return;
            }

            double radius = Math.Max(0d, diameter / 2d);
            if (radius <= 0)
            {
                return;
            }

            brush.MappingMode = BrushMappingMode.Absolute;
            brush.RadiusX = radius;
            brush.RadiusY = radius;
            Point center = new Point(radius, radius);
            brush.Center = center;
            brush.GradientOrigin = center;
        }

        /// <summary>
        /// Picks the smaller positive side, with explicit Width and Height taking precedence over
        /// actual sizes. Width 100 and Height 80 give 80, and a width of 120 with no height gives
        /// 120. Zero means no usable size.
        /// </summary>
        private double GetRenderDiameter()
        {
            double width = !double.IsNaN(Width) && Width > 0 ? Width : ActualWidth;
            double height = !double.IsNaN(Height) && Height > 0 ? Height : ActualHeight;

            if (width <= 0 && height <= 0)
            {
                return 0;
            }

            double fallback = Math.Min(width > 0 ? width : height, height > 0 ? height : width);
            if (double.IsNaN(fallback) || double.IsInfinity(fallback) || fallback <= 0)
            {
                fallback = Math.Max(width, height);
            }

            if (double.IsNaN(fallback) || double.IsInfinity(fallback) || fallback <= 0)
            {
                return 0;
            }

            return fallback;
        }

        /// <summary>
        /// A frozen effect cannot be changed, so it is replaced by a modifiable copy everywhere it
        /// is held: in the arc's DataEffect and arcShadowEffect, or in ringShadowEffect and the on
        /// ring's Effect. An unfrozen effect is returned as is.
        /// </summary>
        private DropShadowEffect EnsureMutableEffect(DropShadowEffect effect)
        {
            if (!effect.IsFrozen)
            {
                return effect;
            }

            DropShadowEffect mutable = effect.CloneCurrentValue();
            // This test runs before arcShadowEffect is reassigned, because afterwards the field
            // would no longer equal the frozen effect.
            if (solidArc != null && arcShadowEffect == effect)
            {
                solidArc.DataEffect = mutable;
            }

            if (arcShadowEffect == effect)
            {
                arcShadowEffect = mutable;
            }

            if (ringShadowEffect == effect)
            {
                ringShadowEffect = mutable;
                if (ringOn != null)
                {
                    ringOn.Effect = mutable;
                }
            }

            return mutable;
        }

        private void UpdateRingShadowAppearance(Brush brush, bool isActive)
        {
            if (ringShadowEffect == null)
            {
                return;
            }

            ringShadowEffect = EnsureMutableEffect(ringShadowEffect);

            if (!isActive)
            {
                ringShadowEffect.Opacity = 0;
                return;
            }

            ringShadowEffect.Color = ExtractHighlightColor(brush);
            ringShadowEffect.Opacity = 1;
        }

        /// <summary>
        /// Picks one representative colour. With more than two gradient stops it takes index Count
        /// / 2 in collection order, so 5 stops and 4 stops both give index 2. With one or two stops
        /// it takes the last one. A solid brush gives its own colour, and anything else gives
        /// white.
        /// </summary>
        private static Color ExtractHighlightColor(Brush brush)
        {
            if (brush is GradientBrush gradient && gradient.GradientStops.Count > 0)
            {
                if (gradient.GradientStops.Count > 2)
                {
                    return gradient.GradientStops[gradient.GradientStops.Count / 2].Color;
                }

                return gradient.GradientStops[^1].Color;
            }

            if (brush is SolidColorBrush solid)
            {
                return solid.Color;
            }

            return Colors.White;
        }

        /// <summary>
        /// The firefly needs both rotation and the Firefly shape. The solid arc needs only the
        /// Solid shape with RingLoadVisible set to Visible, so it stays shown when rotation is off.
        /// </summary>
        private void UpdateSpotVisibility()
        {
            if (firefly != null)
            {
                bool showFirefly = IsSpotRotating && SpotShape == SpotShape.Firefly;
                firefly.Visibility = showFirefly ? Visibility.Visible : Visibility.Collapsed;
            }

            if (solidArc != null)
            {
                bool showSolid = SpotShape == SpotShape.Solid && RingLoadVisible == Visibility.Visible;
                solidArc.Visibility = showSolid ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs at most one rotation storyboard and stops the other, or stops both when rotation is
        /// off or the chosen spot is not shown.
        /// </summary>
        private void UpdateSpotAnimations()
        {
            if (!IsSpotRotating)
            {
                StopRotationStoryboards();
                return;
            }

            if (SpotShape == SpotShape.Firefly && firefly?.Visibility == Visibility.Visible)
            {
                EnsureFireflyStoryboard(firefly, RotationPeriod);
                StartFireflyStoryboard();
                StopSolidStoryboard();
            }
            else if (SpotShape == SpotShape.Solid && RingLoadVisible == Visibility.Visible)
            {
                EnsureSolidStoryboard(solidArc, RotationPeriod);
                StartSolidStoryboard();
                StopFireflyStoryboard();
            }
            else
            {
                StopRotationStoryboards();
            }
        }

        private static void LogVisualStateError(Exception ex)
        {
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// The clamping callbacks use this tolerance so a value already in range is not written
        /// back. Writing the clamped value re-enters the callback, where it now compares equal and
        /// stops.
        /// </summary>
        private static bool AreClose(double value1, double value2)
        {
            return Math.Abs(value1 - value2) < 0.0001;
        }
    }
}

namespace Valrolor.UI
{
    /// <summary>
    /// Bouton avec anneau lumineux, clignotement, spot rotatif et chanfrein pour les boutons processus ou caméras.
    /// </summary>
    public partial class IndicatorButton
    {
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RefreshVisualStates();
        }

        /// <summary>
        /// The arc brush is rebuilt on resize because ConfigureArcBrush can take its radius from
        /// the control's dimensions.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!isTemplateApplied)
            {
                return;
            }

            try
            {
                Brush activeBrush = LightOnBrush ?? Controls.IndicatorButtonBrushes.DefaultOnBrush;
                UpdateSolidArcBrush(activeBrush);
            }
            catch (Exception ex)
            {
                LogVisualStateError(ex);
            }
        }

        /// <summary>
        /// Intervals of 100 ms or less are raised to 100 ms. SetCurrentValue re-enters this
        /// callback with 100 ms, where setting the same value changes nothing, and both calls
        /// refresh.
        /// </summary>
        private void OnBlinkIntervalChanged(TimeSpan oldValue, TimeSpan newValue)
        {
            if (newValue <= TimeSpan.FromMilliseconds(100))
            {
                SetCurrentValue(BlinkIntervalProperty, TimeSpan.FromMilliseconds(100));
            }

            RefreshVisualStates();
        }

        private void OnInnerBevelThicknessChanged(double oldValue, double newValue)
        {
            if (newValue < 0)
            {
                SetCurrentValue(InnerBevelThicknessProperty, 0d);
            }
        }

        /// <summary>
        /// Values outside 0 to 1 are written back clamped, for example 1.4 becomes 1.
        /// </summary>
        private void OnCapTextureOpacityChanged(double oldValue, double newValue)
        {
            double clamped = Clamp(newValue, 0d, 1d);
            if (!AreClose(newValue, clamped))
            {
                SetCurrentValue(CapTextureOpacityProperty, clamped);
            }
        }

        private void OnOuterBorderThicknessChanged(double oldValue, double newValue)
        {
            if (newValue < 0)
            {
                SetCurrentValue(OuterBorderThicknessProperty, 0d);
            }
        }

        private void OnRingThicknessChanged(double oldValue, double newValue)
        {
            if (newValue < 0)
            {
                SetCurrentValue(RingThicknessProperty, 0d);
            }
        }

        private void OnRotationPeriodChanged(TimeSpan oldValue, TimeSpan newValue)
        {
            if (newValue <= TimeSpan.Zero)
            {
                SetCurrentValue(RotationPeriodProperty, TimeSpan.FromMilliseconds(100));
            }

            RefreshVisualStates();
        }

        private void OnSolidSpotValueChanged(double oldValue, double newValue)
        {
            double clamped = Clamp(newValue, 0d, 100d);
            if (!AreClose(newValue, clamped))
            {
                SetCurrentValue(SolidSpotValueProperty, clamped);
            }
            RefreshVisualStates();
        }

        private void OnRingLoadVisibleChanged(Visibility oldValue, Visibility newValue)
        {
            RefreshVisualStates();
        }

        /// <summary>
        /// A preset other than None overwrites both brush properties with copies of the preset
        /// brushes. Each assignment triggers its own callback and refresh before the final one.
        /// None keeps the current brushes.
        /// </summary>
        private void OnLightPresetChanged(LightPreset oldValue, LightPreset newValue)
        {
            if (newValue != LightPreset.None)
            {
                Controls.IndicatorButtonBrushes.ApplyPreset(newValue, out Brush onBrush, out Brush offBrush);
                LightOnBrush = onBrush.CloneCurrentValue();
                LightOffBrush = offBrush.CloneCurrentValue();
            }

            RefreshVisualStates();
        }

        private void OnIsLightOnChanged(bool oldValue, bool newValue)
        {
            RefreshVisualStates();
        }

        private void OnIsBlinkingChanged(bool oldValue, bool newValue)
        {
            RefreshVisualStates();
        }

        private void OnLightOnBrushChanged(Brush oldValue, Brush newValue)
        {
            RefreshVisualStates();
        }

        private void OnLightOffBrushChanged(Brush oldValue, Brush newValue)
        {
            RefreshVisualStates();
        }

        private void OnSpotShapeChanged(SpotShape oldValue, SpotShape newValue)
        {
            RefreshVisualStates();
        }

        private void OnIsSpotRotatingChanged(bool oldValue, bool newValue)
        {
            RefreshVisualStates();
        }

}
}
