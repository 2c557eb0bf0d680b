/*
 * Draws a rectangular indicator light from several nested shapes and keeps their sizes, radii,
 * fills and glow in step with its dependency properties. Each change callback copies the new value
 * into the named shapes and then calls UpdateInnerRadii, so the inner corners follow the outer
 * ones. The colour setting picks enabled and disabled brushes and the glow colour from resource
 * arrays. Blinking works through a DispatcherTimer that toggles EnableLight, so every blink goes
 * through the same fill and opacity logic as a manual switch.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DependencyPropertyGenerator;

namespace Valrolor.UI
{
    /// <summary>
    /// Logique d&apos;interaction pour RectLighting.xaml
    /// </summary>
    [DependencyProperty<double>("Thickness", DefaultValue = 4.0, Category = "Apparence", Description = "Définit la largeur de la bordure extérieure du voyant.", InvokeMethodOnInitialization = true)]
    [DependencyProperty<double>("Border3DEffect", DefaultValue = 2.0, Category = "Apparence", Description = "Largeur du bord de l'anneau intérieur du voyant.")]
    [DependencyProperty<double>("CornerRadius", DefaultValue = 4.0, Category = "Apparence", Description = "Rayon des coins du rectangle (RadiusX et RadiusY).", InvokeMethodOnInitialization = true)]
    [DependencyProperty<Brush>("EnableColor", DefaultValue = null, Category = "Apparence", Description = "Couleur de la lumière lorsque l'effet est activé.")]
    [DependencyProperty<Brush>("DisableColor", DefaultValue = null, Category = "Apparence", Description = "Couleur de la lumière lorsque l'effet est désactivé.")]
    [DependencyProperty<Lighting.LightingColor>("LightColorSetting", DefaultValue = Lighting.LightingColor.None, Category = "Apparence", Description = "Couleur de la lumière appliquée au voyant.")]
    [DependencyProperty<bool>("EnableLight", DefaultValue = false, Category = "Effet", Description = "Active ou désactive l'effet de lumière sur le voyant.")]
    [DependencyProperty<DropShadowEffect>("Light", DefaultValue = null, Category = "Effet", Description = "Effet de lumière appliqué au voyant.")]
    [DependencyProperty<bool>("EnableBlink", DefaultValue = false, Category = "Effet", Description = "Active ou désactive l'effet de clignotement de la lumière.")]
    [DependencyProperty<TimeSpan>("BlinkInterval", Category = "Effet", Description = "Intervalle de temps entre les clignotements de la lumière.")]
    [ExcludeFromCodeCoverage]
    public partial class RectLighting : UserControl
    {
        #region Member

        // Fallback glow: a white halo with no offset. It is used at construction and whenever
        // Light is null when a colour setting is applied.
        private DropShadowEffect
            dropShadowEffectByDefault = new DropShadowEffect // Effet de lumière par défaut
            {
                BlurRadius = 15,
                Color = Colors.White,
                ShadowDepth = 0,
                Direction = 0
            };

        private DispatcherTimer BlinkTimer = new DispatcherTimer // Timer pour le clignotement de la lumière
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        // Holds EnableLight as it was when blinking started, so that stopping the blink restores
        // it.
        private bool lastStateLightBeforeBlink; // État de la lumière avant le clignotement

        #endregion

        #region Constructors

        public RectLighting()
        {
            InitializeComponent();
            
            // Assigning Light runs OnLightChanged, which attaches the effect to Body and makes it
            // the Bubble_Light target that later colour and opacity changes modify.
            Light = dropShadowEffectByDefault;
            BlinkTimer.Interval = TimeSpan.FromSeconds(1);
            // BlinkInterval has no declared default, so it is seeded from the timer's one-second
            // interval.
            BlinkInterval = BlinkTimer.Interval;
            // Geometry is applied again once the control is loaded.
            Loaded += RectLighting_Loaded;
        }

        private void RectLighting_Loaded(object sender, RoutedEventArgs e)
        {
            OnThicknessChanged(Thickness);
            OnCornerRadiusChanged(CornerRadius);
        }

        #endregion

        #region Methods private

        private void UpdateInnerRadii() // Calcule les rayons des anneaux intérieurs en fonction des rayons externes et des épaisseurs actuelles.
        {
            // Inner radius is the outer radius minus the inset, clamped at zero. With CornerRadius
            // 4 and Border3DEffect 2, the ring gets 2. With Thickness 4, the body gets 0 and has
            // square corners.
            double ringRadius = Math.Max(0, CornerRadius - Border3DEffect);
            Ring.RadiusX = ringRadius;
            Ring.RadiusY = ringRadius;

            double bodyRadius = Math.Max(0, CornerRadius - Thickness);
            Body.RadiusX = bodyRadius;
            Body.RadiusY = bodyRadius;
        }
        
        #region call back Properties

        // Negative radii are clamped to zero before they reach the outer border and texture
        // shapes.
        private void OnCornerRadiusChanged(double value)
        {
            value = Math.Max(0, value);
            Border.RadiusX = value;
            Border.RadiusY = value;
            TextureBorder.RadiusX = value;
            TextureBorder.RadiusY = value;
            
            UpdateInnerRadii();
        }
        private void OnThicknessChanged(double value)
        {
            value = Math.Max(0, value);
            Border.StrokeThickness = value;
            Ring.Margin = new Thickness(Border3DEffect);
            // The ring sits inside the 3D edge and fills the rest of the border. With Thickness 4
            // and Border3DEffect 2, it has margin 2 and stroke 2, and the body is inset by 4.
            Ring.StrokeThickness = value - Border3DEffect;
            Body.Margin = new Thickness(value);
            
            UpdateInnerRadii();
        }
        // Mirrors the ring part of OnThicknessChanged, so the edge width and the thickness always
        // split the border between them.
        private void OnBorder3DEffectChanged(double value)
        {
            value = Math.Max(0, value);
            Ring.Margin = new Thickness(value);
            Ring.StrokeThickness = Thickness - value;
            
            UpdateInnerRadii();
        }
        // Switching the light swaps the body fill between the two brushes and shows or hides the
        // glow through its opacity.
        private void OnEnableLightChanged(bool value)
        {

            if (value)
            {
                Body.Fill = EnableColor;
                Bubble_Light.Opacity = 1;
            }
            else
            {
                Body.Fill = DisableColor;
                Bubble_Light.Opacity = 0;
            }
        }
        private void OnLightChanged(DropShadowEffect value)
        {
            ((DependencyObject)Body.Effect)?.ClearValue(UIElement.EffectProperty);
            // The same effect instance becomes both Body's effect and Bubble_Light, so the colour
            // and opacity writes elsewhere change what is drawn.
            Body.Effect = Bubble_Light = value;
        }
        private void OnEnableColorChanged(Brush value)
        {
            // Only gradient brushes with at least one stop feed the glow; its colour comes from
            // the first stop.
            if (value is GradientBrush gb && gb.GradientStops.Count > 0)
            {
                Bubble_Light.Color = gb.GradientStops[0].Color;
            }
            
            // A new brush shows at once only if the light is currently on; otherwise it waits for
            // the next switch.
            if (EnableLight)
            {
                Body.Fill = value;
                Bubble_Light.Opacity = 1;
            }
        }
        private void OnDisableColorChanged(Brush value)
        {
            if (!EnableLight)
            {
                Body.Fill = value;
                Bubble_Light.Opacity = 0;
            }
        }
        private void OnLightColorSettingChanged(Lighting.LightingColor value)
        {
            try
            {
                // None keeps the brushes that are already set.
                if (value == Lighting.LightingColor.None) return;
                // The enum value is used as an index into three resource arrays. A missing
                // resource, a wrong cast or an out-of-range index is swallowed, which leaves
                // whatever was assigned before the failure.
                var enableBrushes = (Brush[])FindResource("IndicatorEnable");
                var disableBrushes = (Brush[])FindResource("IndicatorDisable");
                var enableBrushesLight = (SolidColorBrush[])FindResource("IndicatorLight");
                EnableColor = enableBrushes[(int)value];
                DisableColor = disableBrushes[(int)value];

                // Builds a fresh effect that copies the shape of the current glow and takes only
                // its colour from the resource, with opacity matching the light state.
                var currentLight = Light ?? dropShadowEffectByDefault;
                Light = new DropShadowEffect
                {
                    BlurRadius = currentLight.BlurRadius,
                    Direction = currentLight.Direction,
                    Opacity = EnableLight ? 1 : 0,
                    RenderingBias = currentLight.RenderingBias,
                    ShadowDepth = currentLight.ShadowDepth,
                    Color = enableBrushesLight[(int)value].Color,
                };
            }
            catch (Exception)
            {
                //ignore
            }
        }
        private void OnEnableBlinkChanged(bool value)
        {
            if (value)
            {
                lastStateLightBeforeBlink = EnableLight;
                // Each tick flips EnableLight, so the light alternates at BlinkInterval.
                BlinkTimer.Tick += BlinkTimer_Tick;
                BlinkTimer.Start();
            }
            else
            {
                BlinkTimer.Tick -= BlinkTimer_Tick;
                BlinkTimer.Stop();
                // Stopping the blink restores the state from before it started, whatever the last
                // tick left.
                EnableLight = lastStateLightBeforeBlink;
            }
        }
        private void OnBlinkIntervalChanged(TimeSpan value)
        {
            BlinkTimer.Interval = value;
        }
        
        #endregion

        // The toggle runs through the control's Dispatcher and triggers OnEnableLightChanged like
        // any other change.
        private void BlinkTimer_Tick(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                EnableLight = !EnableLight;
            });
        }
        
        #endregion
    }
}
