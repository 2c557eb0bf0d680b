using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Valrolor.UI;

// Written by hand in the form of the DependencyPropertyGenerator output, from the attributes on RectLighting.
public partial class RectLighting
{
    #region Thickness DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Apparence"), Description("Définit la largeur de la bordure extérieure du voyant.")]
    [ExcludeFromCodeCoverage]
    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty ThicknessProperty
        = DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(RectLighting), new FrameworkPropertyMetadata(4.0,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnThicknessChanged((double)args.NewValue);
                }
        ));

    #endregion

    #region Border3DEffect DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Apparence"), Description("Largeur du bord de l'anneau intérieur du voyant.")]
    [ExcludeFromCodeCoverage]
    public double Border3DEffect
    {
        get => (double)GetValue(Border3DEffectProperty);
        set => SetValue(Border3DEffectProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty Border3DEffectProperty
        = DependencyProperty.Register(nameof(Border3DEffect), typeof(double), typeof(RectLighting), new FrameworkPropertyMetadata(2.0,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnBorder3DEffectChanged((double)args.NewValue);
                }
        ));

    #endregion

    #region CornerRadius DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Apparence"), Description("Rayon des coins du rectangle (RadiusX et RadiusY).")]
    [ExcludeFromCodeCoverage]
    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty CornerRadiusProperty
        = DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(RectLighting), new FrameworkPropertyMetadata(4.0,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnCornerRadiusChanged((double)args.NewValue);
                }
        ));

    #endregion

    #region EnableColor DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Apparence"), Description("Couleur de la lumière lorsque l'effet est activé.")]
    [ExcludeFromCodeCoverage]
    public Brush EnableColor
    {
        get => (Brush)GetValue(EnableColorProperty);
        set => SetValue(EnableColorProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty EnableColorProperty
        = DependencyProperty.Register(nameof(EnableColor), typeof(Brush), typeof(RectLighting), new FrameworkPropertyMetadata(null,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnEnableColorChanged((Brush)args.NewValue);
                }
        ));

    #endregion

    #region DisableColor DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Apparence"), Description("Couleur de la lumière lorsque l'effet est désactivé.")]
    [ExcludeFromCodeCoverage]
    public Brush DisableColor
    {
        get => (Brush)GetValue(DisableColorProperty);
        set => SetValue(DisableColorProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty DisableColorProperty
        = DependencyProperty.Register(nameof(DisableColor), typeof(Brush), typeof(RectLighting), new FrameworkPropertyMetadata(null,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnDisableColorChanged((Brush)args.NewValue);
                }
        ));

    #endregion

    #region LightColorSetting DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Apparence"), Description("Couleur de la lumière appliquée au voyant.")]
    [ExcludeFromCodeCoverage]
    public Lighting.LightingColor LightColorSetting
    {
        get => (Lighting.LightingColor)GetValue(LightColorSettingProperty);
        set => SetValue(LightColorSettingProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty LightColorSettingProperty
        = DependencyProperty.Register(nameof(LightColorSetting), typeof(Lighting.LightingColor), typeof(RectLighting), new FrameworkPropertyMetadata(Lighting.LightingColor.None,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnLightColorSettingChanged((Lighting.LightingColor)args.NewValue);
                }
        ));

    #endregion

    #region EnableLight DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Effet"), Description("Active ou désactive l'effet de lumière sur le voyant.")]
    [ExcludeFromCodeCoverage]
    public bool EnableLight
    {
        get => (bool)GetValue(EnableLightProperty);
        set => SetValue(EnableLightProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty EnableLightProperty
        = DependencyProperty.Register(nameof(EnableLight), typeof(bool), typeof(RectLighting), new FrameworkPropertyMetadata(false,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnEnableLightChanged((bool)args.NewValue);
                }
        ));

    #endregion

    #region Light DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Effet"), Description("Effet de lumière appliqué au voyant.")]
    [ExcludeFromCodeCoverage]
    public DropShadowEffect Light
    {
        get => (DropShadowEffect)GetValue(LightProperty);
        set => SetValue(LightProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty LightProperty
        = DependencyProperty.Register(nameof(Light), typeof(DropShadowEffect), typeof(RectLighting), new FrameworkPropertyMetadata(null,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnLightChanged((DropShadowEffect)args.NewValue);
                }
        ));

    #endregion

    #region EnableBlink DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Effet"), Description("Active ou désactive l'effet de clignotement de la lumière.")]
    [ExcludeFromCodeCoverage]
    public bool EnableBlink
    {
        get => (bool)GetValue(EnableBlinkProperty);
        set => SetValue(EnableBlinkProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty EnableBlinkProperty
        = DependencyProperty.Register(nameof(EnableBlink), typeof(bool), typeof(RectLighting), new FrameworkPropertyMetadata(false,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnEnableBlinkChanged((bool)args.NewValue);
                }
        ));

    #endregion

    #region BlinkInterval DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Effet"), Description("Intervalle de temps entre les clignotements de la lumière.")]
    [ExcludeFromCodeCoverage]
    public TimeSpan BlinkInterval
    {
        get => (TimeSpan)GetValue(BlinkIntervalProperty);
        set => SetValue(BlinkIntervalProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty BlinkIntervalProperty
        = DependencyProperty.Register(nameof(BlinkInterval), typeof(TimeSpan), typeof(RectLighting), new FrameworkPropertyMetadata(new TimeSpan(),
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    RectLighting callingInstance = (RectLighting)sender;
                    callingInstance.OnBlinkIntervalChanged((TimeSpan)args.NewValue);
                }
        ));

    #endregion
}
