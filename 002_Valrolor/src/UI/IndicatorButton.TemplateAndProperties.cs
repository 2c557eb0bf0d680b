using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Linq;
using Valrolor;
using Valrolor.Controls;

namespace Valrolor.UI
{
    /// <summary>
    /// Bouton avec anneau lumineux, clignotement, spot rotatif et chanfrein pour les boutons processus ou caméras.
    /// </summary>
    public partial class IndicatorButton : Button
    {
        static IndicatorButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IndicatorButton), new FrameworkPropertyMetadata(typeof(IndicatorButton)));
        }

        public IndicatorButton()
        {
            try
            {
                Loaded += OnLoaded;
                SizeChanged += OnSizeChanged;
            }
            catch (Exception ex)
            {
                LogVisualStateError(ex);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            try
            {
                root = GetTemplateChild(PART_Root) as Grid;
                ringOn = GetTemplateChild(PART_Ring) as FrameworkElement;
                ringOff = GetTemplateChild(PART_RingOff) as FrameworkElement;
                firefly = GetTemplateChild(PART_Firefly) as FrameworkElement;
                solidArc = GetTemplateChild(PART_SolidArc) as Arc;
                spotLight = GetTemplateChild(PART_SpotLight) as Ellipse;
                spotBlur = GetTemplateChild(PART_SpotBlur) as Ellipse;

                if (ringOn != null)
                {
                    ringShadowEffect = ringOn.Effect as DropShadowEffect;

                    if (ringShadowEffect == null)
                    {
                        ringShadowEffect = new DropShadowEffect
                        {
                            ShadowDepth = 0,
                            Direction = 0,
                            BlurRadius = 10,
                            RenderingBias = RenderingBias.Quality,
                            Color = Colors.Black,
                            Opacity = 0
                        };
                        ringOn.Effect = ringShadowEffect;
                    }
                }

                if (solidArc != null)
                {
                    arcShadowEffect = solidArc.DataEffect as DropShadowEffect;

                    if (arcShadowEffect == null)
                    {
                        arcShadowEffect = new DropShadowEffect
                        {
                            ShadowDepth = 0,
                            Direction = 0,
                            BlurRadius = 12,
                            RenderingBias = RenderingBias.Quality,
                            Color = Colors.White,
                            Opacity = 0.55d
                        };
                        solidArc.DataEffect = arcShadowEffect;
                    }
                }

                PrepareStoryboards();
                isTemplateApplied = true;
                RefreshVisualStates();
            }
            catch (Exception ex)
            {
                LogVisualStateError(ex);
            }

        }

        protected override Size MeasureOverride(Size constraint)
        {
            Size measured = base.MeasureOverride(constraint);
            double requestedWidth = double.IsNaN(Width) ? measured.Width : Width;
            double requestedHeight = double.IsNaN(Height) ? measured.Height : Height;
            double side = Math.Min(requestedWidth <= 0 ? measured.Width : requestedWidth, requestedHeight <= 0 ? measured.Height : requestedHeight);

            if (double.IsInfinity(side) || side <= 0)
            {
                side = Math.Min(constraint.Width, constraint.Height);
            }

            if (double.IsInfinity(side) || side <= 0)
            {
                side = Math.Max(measured.Width, measured.Height);
            }

            if (double.IsInfinity(side) || side <= 0)
            {
                side = 0;
            }

            Size squareSize = new Size(side, side);
            base.MeasureOverride(squareSize);
            return squareSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            double side = Math.Min(arrangeBounds.Width, arrangeBounds.Height);
            if (double.IsInfinity(side) || side <= 0)
            {
                side = Math.Max(arrangeBounds.Width, arrangeBounds.Height);
            }

            Size squareBounds = new Size(side, side);
            base.ArrangeOverride(squareBounds);
            return squareBounds;
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty CapTextureProperty
            = DependencyProperty.Register(nameof(CapTexture),
                                          typeof(Brush),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(Brush)));

        /// <summary>
        /// Brosse appliquée à la surface du cap (face du bouton).
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Brosse appliquée à la surface du cap (face du bouton).")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public Brush CapTexture
        {
            get => (Brush)GetValue(CapTextureProperty);
            set => SetValue(CapTextureProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty CapTextureOpacityProperty
            = DependencyProperty.Register(nameof(CapTextureOpacity),
                                          typeof(double),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(double), (o, e) => ((IndicatorButton)o).OnCapTextureOpacityChanged((double)e.OldValue, (double)e.NewValue)));

        /// <summary>
        /// Opacité de la texture du cap (0 à 1).
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Opacité de la texture du cap (0 à 1).")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public double CapTextureOpacity
        {
            get => (double)GetValue(CapTextureOpacityProperty);
            set => SetValue(CapTextureOpacityProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty OuterBorderThicknessProperty
            = DependencyProperty.Register(nameof(OuterBorderThickness),
                                          typeof(double),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(double), (o, e) => ((IndicatorButton)o).OnOuterBorderThicknessChanged((double)e.OldValue, (double)e.NewValue)));

        /// <summary>
        /// Épaisseur du bord extérieur du bouton.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Épaisseur du bord extérieur du bouton.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public double OuterBorderThickness
        {
            get => (double)GetValue(OuterBorderThicknessProperty);
            set => SetValue(OuterBorderThicknessProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty InnerBevelThicknessProperty
            = DependencyProperty.Register(nameof(InnerBevelThickness),
                                          typeof(double),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(double), (o, e) => ((IndicatorButton)o).OnInnerBevelThicknessChanged((double)e.OldValue, (double)e.NewValue)));

        /// <summary>
        /// Épaisseur du chanfrein intérieur du bouton.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Épaisseur du chanfrein intérieur du bouton.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public double InnerBevelThickness
        {
            get => (double)GetValue(InnerBevelThicknessProperty);
            set => SetValue(InnerBevelThicknessProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty IsLightOnProperty
            = DependencyProperty.Register(nameof(IsLightOn),
                                          typeof(bool),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(bool), (o, e) => ((IndicatorButton)o).OnIsLightOnChanged((bool)e.OldValue, (bool)e.NewValue)));

        /// <summary>
        /// Indique si l'anneau lumineux est activé.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Indique si l&apos;anneau lumineux est activé.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool IsLightOn
        {
            get => (bool)GetValue(IsLightOnProperty);
            set => SetValue(IsLightOnProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty IsBlinkingProperty
            = DependencyProperty.Register(nameof(IsBlinking),
                                          typeof(bool),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(bool), (o, e) => ((IndicatorButton)o).OnIsBlinkingChanged((bool)e.OldValue, (bool)e.NewValue)));

        /// <summary>
        /// Active ou désactive le clignotement de l&apos;anneau lumineux.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Active ou désactive le clignotement de l&apos;anneau lumineux.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool IsBlinking
        {
            get => (bool)GetValue(IsBlinkingProperty);
            set => SetValue(IsBlinkingProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty BlinkIntervalProperty
            = DependencyProperty.Register(nameof(BlinkInterval),
                                          typeof(TimeSpan),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(TimeSpan), (o, e) => ((IndicatorButton)o).OnBlinkIntervalChanged((TimeSpan)e.OldValue, (TimeSpan)e.NewValue)));

        /// <summary>
        /// Intervalle entre deux clignotements.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Intervalle entre deux clignotements.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public TimeSpan BlinkInterval
        {
            get => (TimeSpan)GetValue(BlinkIntervalProperty);
            set => SetValue(BlinkIntervalProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty RingThicknessProperty
            = DependencyProperty.Register(nameof(RingThickness),
                                          typeof(double),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(double), (o, e) => ((IndicatorButton)o).OnRingThicknessChanged((double)e.OldValue, (double)e.NewValue)));

        /// <summary>
        /// Épaisseur de l&apos;anneau lumineux.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Épaisseur de l&apos;anneau lumineux.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public double RingThickness
        {
            get => (double)GetValue(RingThicknessProperty);
            set => SetValue(RingThicknessProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty LightOnBrushProperty
            = DependencyProperty.Register(nameof(LightOnBrush),
                                          typeof(Brush),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(Brush), (o, e) => ((IndicatorButton)o).OnLightOnBrushChanged((Brush)e.OldValue, (Brush)e.NewValue)));

        /// <summary>
        /// Brosse de l&apos;anneau lorsque la lumière est activée.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Brosse de l&apos;anneau lorsque la lumière est activée.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public Brush LightOnBrush
        {
            get => (Brush)GetValue(LightOnBrushProperty);
            set => SetValue(LightOnBrushProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty LightOffBrushProperty
            = DependencyProperty.Register(nameof(LightOffBrush),
                                          typeof(Brush),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(Brush), (o, e) => ((IndicatorButton)o).OnLightOffBrushChanged((Brush)e.OldValue, (Brush)e.NewValue)));

        /// <summary>
        /// Brosse de l&apos;anneau lorsque la lumière est désactivée.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Brosse de l&apos;anneau lorsque la lumière est désactivée.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public Brush LightOffBrush
        {
            get => (Brush)GetValue(LightOffBrushProperty);
            set => SetValue(LightOffBrushProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty LightPresetProperty
            = DependencyProperty.Register(nameof(LightPreset),
                                          typeof(Valrolor.Controls.LightPreset),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(Valrolor.Controls.LightPreset.None, (o, e) => ((IndicatorButton)o).OnLightPresetChanged((Valrolor.Controls.LightPreset)e.OldValue, (Valrolor.Controls.LightPreset)e.NewValue)));

        /// <summary>
        /// Préréglage de couleurs pour l&apos;anneau lumineux.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Préréglage de couleurs pour l&apos;anneau lumineux.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public Valrolor.Controls.LightPreset LightPreset
        {
            get => (Valrolor.Controls.LightPreset)GetValue(LightPresetProperty);
            set => SetValue(LightPresetProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty SpotShapeProperty
            = DependencyProperty.Register(nameof(SpotShape),
                                          typeof(Valrolor.Controls.SpotShape),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(Valrolor.Controls.SpotShape.Firefly, (o, e) => ((IndicatorButton)o).OnSpotShapeChanged((Valrolor.Controls.SpotShape)e.OldValue, (Valrolor.Controls.SpotShape)e.NewValue)));

        /// <summary>
        /// Forme du spot interne (firefly ou solide).
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Forme du spot interne (firefly ou solide).")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public Valrolor.Controls.SpotShape SpotShape
        {
            get => (Valrolor.Controls.SpotShape)GetValue(SpotShapeProperty);
            set => SetValue(SpotShapeProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty IsSpotRotatingProperty
            = DependencyProperty.Register(nameof(IsSpotRotating),
                                          typeof(bool),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(bool), (o, e) => ((IndicatorButton)o).OnIsSpotRotatingChanged((bool)e.OldValue, (bool)e.NewValue)));

        /// <summary>
        /// Active ou désactive la rotation du spot interne.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Active ou désactive la rotation du spot interne.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool IsSpotRotating
        {
            get => (bool)GetValue(IsSpotRotatingProperty);
            set => SetValue(IsSpotRotatingProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty RotationPeriodProperty
            = DependencyProperty.Register(nameof(RotationPeriod),
                                          typeof(TimeSpan),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(TimeSpan), (o, e) => ((IndicatorButton)o).OnRotationPeriodChanged((TimeSpan)e.OldValue, (TimeSpan)e.NewValue)));

        /// <summary>
        /// Durée d&apos;une rotation complète du spot interne.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Durée d&apos;une rotation complète du spot interne.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public TimeSpan RotationPeriod
        {
            get => (TimeSpan)GetValue(RotationPeriodProperty);
            set => SetValue(RotationPeriodProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty RingLoadVisibleProperty
            = DependencyProperty.Register(nameof(RingLoadVisible),
                                          typeof(Visibility),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(Visibility.Visible, (o, e) => ((IndicatorButton)o).OnRingLoadVisibleChanged((Visibility)e.OldValue, (Visibility)e.NewValue)));

        /// <summary>
        /// Contrôle la visibilité du spot solide.
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Contrôle la visibilité du spot solide.")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public Visibility RingLoadVisible
        {
            get => (Visibility)GetValue(RingLoadVisibleProperty);
            set => SetValue(RingLoadVisibleProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty SolidSpotValueProperty
            = DependencyProperty.Register(nameof(SolidSpotValue),
                                          typeof(double),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(double), (o, e) => ((IndicatorButton)o).OnSolidSpotValueChanged((double)e.OldValue, (double)e.NewValue)));

        /// <summary>
        /// Valeur du spot solide (0 à 100).
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Valeur du spot solide (0 à 100).")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public double SolidSpotValue
        {
            get => (double)GetValue(SolidSpotValueProperty);
            set => SetValue(SolidSpotValueProperty, value);
        }

        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        public static readonly DependencyProperty ButtonBorderThicknessProperty
            = DependencyProperty.Register(nameof(ButtonBorderThickness),
                                          typeof(double),
                                          typeof(IndicatorButton),
                                          new FrameworkPropertyMetadata(default(double)));

        /// <summary>
        /// Epaisseur du chanfrein du bouton
        /// </summary>
        [System.ComponentModel.Category("Customize")]
        [System.ComponentModel.Description("Epaisseur du chanfrein du bouton")]
        [System.CodeDom.Compiler.GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public double ButtonBorderThickness
        {
            get => (double)GetValue(ButtonBorderThicknessProperty);
            set => SetValue(ButtonBorderThicknessProperty, value);
        }
}
}
