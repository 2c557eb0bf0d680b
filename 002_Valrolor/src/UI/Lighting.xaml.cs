/*
 * Implements a WPF indicator light whose dependency properties drive the brushes, stroke widths
 * and drop-shadow glow of the named elements Body, Ring, Border and mainGrid, each through a
 * change callback that writes straight to those elements. The glow is a DropShadowEffect held in
 * Light and mirrored into Bubble_Light, so color and on/off changes act on its Color and Opacity.
 * EnableLight switches Body between EnableColor and DisableColor, LightColorSetting fills both
 * colors and the glow from resource arrays, and EnableBlink toggles EnableLight on a
 * DispatcherTimer. The grid is kept square and the ring widths are reapplied once layout has run.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Valrolor.UI
{
    public partial class Lighting : UserControl
    {
        /// <summary>
        /// Default glow is white with blur 15. ShadowDepth 0 means the shadow has no offset, so
        /// Direction has no visible effect and the glow surrounds Body evenly. It is used as the
        /// initial Light and as the template when LightColorSetting rebuilds the effect while Light
        /// is null.
        /// </summary>
        private DropShadowEffect dropShadowEffectByDefault = new()
        {
            BlurRadius = 15,
            Color = Colors.White,
            ShadowDepth = 0,
            Direction = 0
        };

        /// <summary>
        /// Drives blinking; its interval mirrors BlinkInterval, and Tick is attached only while
        /// EnableBlink is true.
        /// </summary>
        DispatcherTimer BlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public Lighting()
        {
            InitializeComponent();

            // Keeps mainGrid square, sized to the smaller side of the control. For example,
            // changing the height so the control is 100 wide by 60 high gives a 60 by 60 grid, and
            // narrowing the width to 50 while the height is 80 gives 50 by 50. A width change
            // where the width is not less than the height, with the height unchanged, leaves the
            // grid as it was.
            this.SizeChanged += (s, e) =>
            {
                if (e.WidthChanged)
                {
                    if (e.NewSize.Height > e.NewSize.Width)
                    {
                        mainGrid.Width = e.NewSize.Width;
                        mainGrid.Height = e.NewSize.Width;
                        // Returning skips the height branch, which could not apply here because
                        // the height exceeds the width.
                        return;
                    }
                }
                if (e.HeightChanged)
                {
                    if (e.NewSize.Height < e.NewSize.Width)
                    {
                        mainGrid.Width = e.NewSize.Height;
                        mainGrid.Height = e.NewSize.Height;
                    }
                }
            };

            // Setting Light runs OnLightChanged, which attaches the effect to Body and points
            // Bubble_Light at it, so later color and EnableLight callbacks change the visible
            // glow.
            Light = dropShadowEffectByDefault;

            BlinkTimer.Interval = TimeSpan.FromSeconds(1);
            // BlinkInterval is registered with a zero TimeSpan default; assigning it here makes
            // the property report one second, and its callback writes the same value back to the
            // timer.
            BlinkInterval = BlinkTimer.Interval;

            Loaded += Lighting_Loaded;
        }

        /// <summary>
        /// Property callbacks do not run for unchanged defaults, so without this call the default
        /// Thickness of 4 would never reach the strokes. A callback that runs before layout also
        /// sees an ActualHeight of 0, so reapplying on Loaded clamps against the laid-out height.
        /// </summary>
        private void Lighting_Loaded(object sender, RoutedEventArgs e)
        {
            OnThicknessChanged(Thickness);
        }


        #region Properties

        [Category("Apparence")]
        [Description("Définit la largeur de la bordure extérieure du bouton.")]
        public double Thickness
        {
            get { return (double)GetValue(ThicknessProperty); }
            set { SetValue(ThicknessProperty, value); }
        }

        public static readonly DependencyProperty ThicknessProperty =
            DependencyProperty.Register("Thickness", typeof(double), typeof(Lighting),
            new FrameworkPropertyMetadata((double)4, (sender, args) =>
            {
                Lighting ctrl = (Lighting)sender;
                ctrl.OnThicknessChanged((double)args.NewValue);
            }));

        /// <summary>
        /// Clamps the outer stroke, then lays out three layers. Border gets the full width, Ring is
        /// inset by Border3DEffect and gets the rest of the width, and Body is inset by the whole
        /// thickness. Example: ActualHeight 20, Thickness 4 and Border3DEffect 2 give a maximum of
        /// 9, a Border stroke of 4, a Ring margin of 2 with a stroke of 2, and a Body margin of 4.
        /// A Thickness of 50 would be clamped to 9.
        /// </summary>
        private void OnThicknessChanged(double value)
        {
            double maxThickness = this.ActualHeight / 2 - 1;
            value = Math.Max(0, value);
            // Min is applied after Max, so when ActualHeight is under 2 the upper bound is
            // negative and so is the result.
            value = Math.Min(maxThickness, value);

            Border.StrokeThickness = value;

            Ring.Margin = new Thickness(Border3DEffect);
            Ring.StrokeThickness = value - Border3DEffect;

            Body.Margin = new Thickness(value);
        }

        [Category("Apparence")]
        [Description("Largeur du bord de l'anneau intérieur du bord du bouton")]
        public double Border3DEffect
        {
            get { return (double)GetValue(Border3DEffectProperty); }
            set { SetValue(Border3DEffectProperty, value); }
        }

        public static readonly DependencyProperty Border3DEffectProperty =
            DependencyProperty.Register("Border3DEffect", typeof(double), typeof(Lighting),
            new FrameworkPropertyMetadata((double)2, (sender, args) =>
            {
                Lighting ctrl = (Lighting)sender;
                ctrl.OnBorder3DEffectChanged((double)args.NewValue);
            }));

        /// <summary>
        /// Only Ring is updated, and it uses the unclamped Thickness property. With Thickness 4 and
        /// a value of 3, the margin is 3 and the stroke is 1.
        /// </summary>
        private void OnBorder3DEffectChanged(double value)
        {
            value = Math.Max(0, value);
            Ring.Margin = new Thickness(value);
            Ring.StrokeThickness = Thickness - value;
        }

        [Category("Apparence")]
        [Description("Couleur de la lumière lorsque l'effet est activé.")]
        public Brush EnableColor
        {
            get { return (Brush)GetValue(EnableColorProperty); }
            set { SetValue(EnableColorProperty, value); }
        }

        public static readonly DependencyProperty EnableColorProperty =
            DependencyProperty.Register("EnableColor", typeof(Brush), typeof(Lighting),
            new FrameworkPropertyMetadata(null, (sender, args) =>
            {
                Lighting ctrl = (Lighting)sender;
                ctrl.OnEnableColorChanged((Brush)args.NewValue);
            }));

        /// <summary>
        /// A gradient brush lends its first stop's color to the glow, since the effect holds a
        /// single Color; a solid brush leaves the glow color unchanged. The brush is shown only
        /// while the light is on. Otherwise it is kept until EnableLight becomes true.
        /// </summary>
        private void OnEnableColorChanged(Brush value)
        {
            if (value is GradientBrush gb)
            {
                if (gb.GradientStops.Count > 0)
                {
                    Bubble_Light.Color = gb.GradientStops[0].Color;
                }
            }

            if (EnableLight)
            {
                Body.Fill = value;
                Bubble_Light.Opacity = 1;
            }
        }
        [Category("Apparence")]
        [Description("Couleur de la lumière lorsque l'effet est désactivé.")]
        public Brush DisableColor
        {
            get { return (Brush)GetValue(DisableColorProperty); }
            set { SetValue(DisableColorProperty, value); }
        }
        public static readonly DependencyProperty DisableColorProperty =
            DependencyProperty.Register("DisableColor", typeof(Brush), typeof(Lighting),
            new FrameworkPropertyMetadata(null, (sender, args) =>
            {
                Lighting ctrl = (Lighting)sender;
                ctrl.OnDisableColorChanged((Brush)args.NewValue);
            }));
        /// <summary>
        /// Mirrors OnEnableColorChanged: the brush is shown, and the glow hidden, only while the
        /// light is off.
        /// </summary>
        private void OnDisableColorChanged(Brush value)
        {
            if (EnableLight == false)
            {
                Body.Fill = value;
                Bubble_Light.Opacity = 0;
            }
        }
        /// <summary>
        /// Member order matters. LightColorSetting uses the numeric value as the index into the
        /// indicator resource arrays, so Green reads element 1 and Purple element 7. None (0) makes
        /// no lookup.
        /// </summary>
        public enum LightingColor
        {
            None, // couleur personnalisée
            Green,
            Red,
            Blue,
            Yellow,
            Orange,
            White,
            Purple
        }

        [Category("Apparence")]
        [Description("Couleur de la lumière appliquée au bouton.")]
        public LightingColor LightColorSetting
        {
            get { return (LightingColor)GetValue(LightColorSettingProperty); }
            set { SetValue(LightColorSettingProperty, value); }
        }

        public static readonly DependencyProperty LightColorSettingProperty =
            DependencyProperty.Register("LightColorSetting", typeof(LightingColor), typeof(Lighting),
            new FrameworkPropertyMetadata(LightingColor.None, (sender, args) =>
            {
                Lighting ctrl = (Lighting)sender;
                ctrl.OnLightColorSettingChanged((LightingColor)args.NewValue);
            }));
        /// <summary>
        /// Looks up three arrays by resource key and assigns both body brushes, which run their own
        /// callbacks. It then replaces Light with a copy of the current effect recolored from
        /// IndicatorLight. Any failure, such as a missing key, another array type or an array too
        /// short for the index, is caught and dropped, and assignments made before it stay in
        /// place.
        /// </summary>
        private void OnLightColorSettingChanged(LightingColor value)
        {
            try
            {
                if (value == LightingColor.None)
                {
                    return;
                }

                Brush[] enableBrushes = (Brush[])FindResource("IndicatorEnable");
                Brush[] disableBrushes = (Brush[])FindResource("IndicatorDisable");
                SolidColorBrush[] lightBrushes = (SolidColorBrush[])FindResource("IndicatorLight");

                EnableColor = enableBrushes[(int)value];
                DisableColor = disableBrushes[(int)value];

                // Light can be null if a caller cleared it; the default glow then supplies blur,
                // direction, bias and depth.
                DropShadowEffect tmpSrc = Light ?? dropShadowEffectByDefault;

                // Opacity follows EnableLight so the rebuilt glow matches the current state.
                // Assigning Light runs OnLightChanged, which points Bubble_Light at this new
                // effect.
                Light = new DropShadowEffect
                {
                    BlurRadius = tmpSrc.BlurRadius,
                    Direction = tmpSrc.Direction,
                    Opacity = EnableLight == true ? 1 : 0,
                    RenderingBias = tmpSrc.RenderingBias,
                    ShadowDepth = tmpSrc.ShadowDepth,
                    Color = lightBrushes[(int)value].Color
                };
            }
            catch (Exception)
            {
            }
        }

        [Category("Effet")]
        [Description("Active ou désactive l'effet de lumière sur le bouton.")]
        public bool EnableLight
        {
            get { return (bool)GetValue(EnableLightProperty); }
            set { SetValue(EnableLightProperty, value); }
        }

        public static readonly DependencyProperty EnableLightProperty =
            DependencyProperty.Register("EnableLight", typeof(bool), typeof(Lighting),
            new FrameworkPropertyMetadata(false, (sender, args) =>
            {
                Lighting ctrl = (Lighting)sender;
                ctrl.OnEnableLightChanged((bool)args.NewValue);
            }));

        /// <summary>
        /// The glow is switched through Opacity, so the effect stays attached to Body in both
        /// states.
        /// </summary>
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

        [Category("Effet")]
        [Description("Effet de lumière appliqué au bouton.")]
        public DropShadowEffect Light
        {
            get { return (DropShadowEffect)GetValue(LightProperty); }
            set { SetValue(LightProperty, value); }
        }

        public static readonly DependencyProperty LightProperty =
            DependencyProperty.Register("Light", typeof(DropShadowEffect), typeof(Lighting),
            new FrameworkPropertyMetadata(null, (sender, args) =>
            {
                Lighting ctrl = (Lighting)sender;
                ctrl.OnLightChanged((DropShadowEffect)args.NewValue);
            }));

        /// <summary>
        /// Bubble_Light becomes the same object as Body.Effect, so Color and Opacity writes in the
        /// other callbacks act on the visible glow.
        /// </summary>
        private void OnLightChanged(DropShadowEffect value)
        {
            Body.Effect?.ClearValue(UIElement.EffectProperty);
            Body.Effect = Bubble_Light = value;
        }

        /// <summary>
        /// Holds the EnableLight value captured when blinking starts, restored when it stops.
        /// </summary>
        private bool lastStateLightBeforeBlink = false;

        [Category("Effet")]
        [Description("Active ou désactive l'effet de clignotement de la lumière.")]
        public bool EnableBlink
        {
            get { return (bool)GetValue(EnableBlinkProperty); }
            set { SetValue(EnableBlinkProperty, value); }
        }

        public static readonly DependencyProperty EnableBlinkProperty =
            DependencyProperty.Register("EnableBlink", typeof(bool), typeof(Lighting),
            new FrameworkPropertyMetadata(false, (sender, args) =>
            {
                Lighting ctrl = (Lighting)sender;
                ctrl.OnEnableBlinkChanged((bool)args.NewValue);
            }));

        /// <summary>
        /// The property callback runs only when the value actually changes, so Tick is subscribed
        /// once per blinking period and removed once when it ends. Stopping restores the saved
        /// state, so the light ends as it was before blinking, whatever phase the toggling stopped
        /// in.
        /// </summary>
        private void OnEnableBlinkChanged(bool value)
        {
            if (value)
            {
                lastStateLightBeforeBlink = EnableLight;
                BlinkTimer.Tick += BlinkTimer_Tick;
                BlinkTimer.Start();
            }
            else
            {
                BlinkTimer.Tick -= BlinkTimer_Tick;
                BlinkTimer.Stop();
                EnableLight = lastStateLightBeforeBlink;
            }
        }

        [Category("Effet")]
        [Description("Intervalle de temps entre les clignotements de la lumière.")]
        public TimeSpan BlinkInterval
        {
            get { return (TimeSpan)GetValue(BlinkIntervalProperty); }
            set { SetValue(BlinkIntervalProperty, value); }
        }

        public static readonly DependencyProperty BlinkIntervalProperty =
            DependencyProperty.Register("BlinkInterval", typeof(TimeSpan), typeof(Lighting),
            new FrameworkPropertyMetadata(default(TimeSpan), (sender, args) =>
            {
                Lighting ctrl = (Lighting)sender;
                ctrl.OnBlinkIntervalChanged((TimeSpan)args.NewValue);
            }));

        private void OnBlinkIntervalChanged(TimeSpan value)
        {
            BlinkTimer.Interval = value;
        }
        /// <summary>
        /// Each tick flips EnableLight. With a one-second interval the light is on for one second
        /// and off for the next, a full cycle of two intervals. DispatcherTimer raises Tick on its
        /// dispatcher's thread, so the Invoke runs the toggle on that same thread.
        /// </summary>
        private void BlinkTimer_Tick(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() => EnableLight = !EnableLight);
        }

        #endregion
    }
}
