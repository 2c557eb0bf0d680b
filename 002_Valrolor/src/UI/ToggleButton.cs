/*
 * Implements a sliding switch on top of the WPF toggle button. The template supplies a background
 * border, a knob container, a knob and an optional hover mask, which OnApplyTemplate looks up by
 * name. Checking, unchecking, enabling, mouse enter and leave, and resizing all lead into
 * UpdateVisualState, which recomputes the brushes and the knob margin from the dependency
 * properties. Size changes derive the checked offset and corner radius from the rendered size, so
 * the knob travels the width left over beside it. Template and size callbacks redraw without
 * animation; the other callbacks animate over 200 ms.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Valrolor.UI;

/// <summary>
/// Un bouton de type Switch (Toggle Button) avec un Knob animé.
/// </summary>
public class ToggleButton : System.Windows.Controls.Primitives.ToggleButton
{
    /// <summary>
    /// Template parts, resolved by name in OnApplyTemplate. Each stays null when the template lacks
    /// the part or the part has another type. UpdateVisualState requires only the background and
    /// the knob container.
    /// </summary>
    private Border switchBackground;
    private FrameworkElement knobContainer;
    private Border knob;
    private Border mask;
    /// <summary>
    /// Unfrozen brush currently installed on the background. It is kept between calls so a new
    /// colour animation starts from the colour the previous one reached, not from a fresh clone.
    /// </summary>
    private SolidColorBrush currentColor;

    public static readonly DependencyProperty KnobFillProperty = DependencyProperty.Register(
        nameof(KnobFill), typeof(Brush), typeof(ToggleButton),
        new FrameworkPropertyMetadata((Brush?)null));

    public static readonly DependencyProperty KnobBorderBrushProperty = DependencyProperty.Register(
        nameof(KnobBorderBrush), typeof(Brush), typeof(ToggleButton),
        new FrameworkPropertyMetadata((Brush?)null));

    public static readonly DependencyProperty KnobBorderThicknessProperty = DependencyProperty.Register(
        nameof(KnobBorderThickness), typeof(double), typeof(ToggleButton),
        new FrameworkPropertyMetadata(0d));

    public static readonly DependencyProperty SwitchFillProperty = DependencyProperty.Register(
        nameof(SwitchFill), typeof(Brush), typeof(ToggleButton),
        new FrameworkPropertyMetadata((Brush?)null));

    public static readonly DependencyProperty SwitchBorderBrushProperty = DependencyProperty.Register(
        nameof(SwitchBorderBrush), typeof(Brush), typeof(ToggleButton),
        new FrameworkPropertyMetadata((Brush?)null));

    public static readonly DependencyProperty SwitchBorderThicknessProperty = DependencyProperty.Register(
        nameof(SwitchBorderThickness), typeof(double), typeof(ToggleButton),
        new FrameworkPropertyMetadata(0d));

    public static readonly DependencyProperty SwitchCheckedFillProperty = DependencyProperty.Register(
        nameof(SwitchCheckedFill), typeof(Brush), typeof(ToggleButton),
        new FrameworkPropertyMetadata((Brush?)null));

    public static readonly DependencyProperty HighlightProperty = DependencyProperty.Register(
        nameof(Highlight), typeof(Brush), typeof(ToggleButton),
        new FrameworkPropertyMetadata((Brush?)null));

    public static readonly DependencyProperty SwitchCheckedBorderBrushProperty = DependencyProperty.Register(
        nameof(SwitchCheckedBorderBrush), typeof(Brush), typeof(ToggleButton),
        new FrameworkPropertyMetadata((Brush?)null));

    /// <summary>
    /// Written by OnRenderSizeChanged on every resize, so a value set from outside is replaced at
    /// the next size change.
    /// </summary>
    public static readonly DependencyProperty KnobCheckedOffsetProperty = DependencyProperty.Register(
        nameof(KnobCheckedOffset), typeof(double), typeof(ToggleButton),
        new FrameworkPropertyMetadata(0d));

    /// <summary>
    /// Left margin equal to KnobCheckedOffset, applied to the knob container when checked. It is
    /// also recomputed on every resize.
    /// </summary>
    public static readonly DependencyProperty KnobCheckedMarginProperty = DependencyProperty.Register(
        nameof(KnobCheckedMargin), typeof(Thickness), typeof(ToggleButton),
        new FrameworkPropertyMetadata(default(Thickness)));

    /// <summary>
    /// Set on resize to half the rendered height, which rounds the track ends fully.
    /// </summary>
    public static readonly DependencyProperty SwitchCornerRadiusProperty = DependencyProperty.Register(
        nameof(SwitchCornerRadius), typeof(CornerRadius), typeof(ToggleButton),
        new FrameworkPropertyMetadata(default(CornerRadius)));

    public static readonly DependencyProperty ContentRightProperty = DependencyProperty.Register(
        nameof(ContentRight), typeof(object), typeof(ToggleButton),
        new FrameworkPropertyMetadata((object?)null));

    public static readonly DependencyProperty ContentLeftProperty = DependencyProperty.Register(
        nameof(ContentLeft), typeof(object), typeof(ToggleButton),
        new FrameworkPropertyMetadata((object?)null));

    [System.ComponentModel.Category("Brush")]
    [System.ComponentModel.Description("Couleur du fond du Knob")]
    public Brush? KnobFill
    {
        get => (Brush?)GetValue(KnobFillProperty);
        set => SetValue(KnobFillProperty, value);
    }

    [System.ComponentModel.Category("Brush")]
    [System.ComponentModel.Description("Couleur de la bordure du Knob")]
    public Brush? KnobBorderBrush
    {
        get => (Brush?)GetValue(KnobBorderBrushProperty);
        set => SetValue(KnobBorderBrushProperty, value);
    }

    [System.ComponentModel.Category("Appearance")]
    [System.ComponentModel.Description("Epaisseur de la bordure du Knob")]
    public double KnobBorderThickness
    {
        get => (double)GetValue(KnobBorderThicknessProperty);
        set => SetValue(KnobBorderThicknessProperty, value);
    }

    [System.ComponentModel.Category("Brush")]
    [System.ComponentModel.Description("Couleur de fond du bouton")]
    public Brush? SwitchFill
    {
        get => (Brush?)GetValue(SwitchFillProperty);
        set => SetValue(SwitchFillProperty, value);
    }

    [System.ComponentModel.Category("Brush")]
    [System.ComponentModel.Description("Couleur de la bordure du bouton invalide")]
    public Brush? SwitchBorderBrush
    {
        get => (Brush?)GetValue(SwitchBorderBrushProperty);
        set => SetValue(SwitchBorderBrushProperty, value);
    }

    [System.ComponentModel.Category("Appearance")]
    [System.ComponentModel.Description("Epaisseur de la bordure du bouton")]
    public double SwitchBorderThickness
    {
        get => (double)GetValue(SwitchBorderThicknessProperty);
        set => SetValue(SwitchBorderThicknessProperty, value);
    }

    [System.ComponentModel.Category("Brush")]
    [System.ComponentModel.Description("Couleur du bouton lorsqu&apos;il est valide")]
    public Brush? SwitchCheckedFill
    {
        get => (Brush?)GetValue(SwitchCheckedFillProperty);
        set => SetValue(SwitchCheckedFillProperty, value);
    }

    [System.ComponentModel.Category("Brush")]
    [System.ComponentModel.Description("Couleur de surbrillance")]
    public Brush? Highlight
    {
        get => (Brush?)GetValue(HighlightProperty);
        set => SetValue(HighlightProperty, value);
    }

    [System.ComponentModel.Category("Brush")]
    [System.ComponentModel.Description("Couleur de la bordure du bouton")]
    public Brush? SwitchCheckedBorderBrush
    {
        get => (Brush?)GetValue(SwitchCheckedBorderBrushProperty);
        set => SetValue(SwitchCheckedBorderBrushProperty, value);
    }

    public double KnobCheckedOffset
    {
        get => (double)GetValue(KnobCheckedOffsetProperty);
        set => SetValue(KnobCheckedOffsetProperty, value);
    }

    [System.ComponentModel.Category("Appearance")]
    [System.ComponentModel.Description("Epaisseur de la bordure du Knob")]
    public Thickness KnobCheckedMargin
    {
        get => (Thickness)GetValue(KnobCheckedMarginProperty);
        set => SetValue(KnobCheckedMarginProperty, value);
    }

    public CornerRadius SwitchCornerRadius
    {
        get => (CornerRadius)GetValue(SwitchCornerRadiusProperty);
        set => SetValue(SwitchCornerRadiusProperty, value);
    }

    [System.ComponentModel.Category("Content")]
    [System.ComponentModel.Description("Ajoute un contenus sous le Knob à gauche.")]
    public object? ContentRight
    {
        get => GetValue(ContentRightProperty);
        set => SetValue(ContentRightProperty, value);
    }

    [System.ComponentModel.Category("Content")]
    [System.ComponentModel.Description("Ajoute un contenus sous le Knob à droite.")]
    public object? ContentLeft
    {
        get => GetValue(ContentLeftProperty);
        set => SetValue(ContentLeftProperty, value);
    }

    static ToggleButton()
    {
        // Makes WPF look up the default style keyed by this type rather than the base toggle
        // button style, so the template with the named parts is applied.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleButton), new FrameworkPropertyMetadata(typeof(ToggleButton)));
    }

    public ToggleButton()
    {
        // Redraws with animation whenever IsEnabled flips, switching to or from the fixed grey
        // brushes.
        IsEnabledChanged += OnIsEnabledChanged;
    }
    

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The as casts yield null for a missing or mistyped part instead of throwing;
        // UpdateVisualState guards against that.
        this.switchBackground = GetTemplateChild("SwitchBackground") as Border;
        this.knobContainer = GetTemplateChild("KnobContainer") as FrameworkElement;
        this.knob = GetTemplateChild("Knob") as Border;
        this.mask = GetTemplateChild("Mask") as Border;
        // Applies the current state at once, without animation, so a control that starts checked
        // shows its knob already offset.
        UpdateVisualState(false);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Example: at 60 by 24 the offset is 36, the width minus the height. Math.Max keeps the
        // offset at 0 when the control is taller than it is wide.
        KnobCheckedOffset = Math.Max(0, ActualWidth - ActualHeight);
        KnobCheckedMargin = new Thickness(KnobCheckedOffset, 0, 0, 0);
        SwitchCornerRadius = new CornerRadius(ActualHeight / 2);
        // Not animated, so after a resize the knob snaps to its new end position.
        UpdateVisualState(false);
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        // The base call raises the Checked event before the visual update starts its animation.
        UpdateVisualState();
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        UpdateVisualState();
    }

    protected void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UpdateVisualState();
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        UpdateVisualState();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        UpdateVisualState();
    }

    /// <summary>
    /// Computes the target look from IsEnabled, IsChecked and the brush properties, then applies it
    /// either instantly or through 200 ms animations. It does nothing until the background and knob
    /// container parts exist.
    /// </summary>
    private void UpdateVisualState(bool animate = true)
    {
        if (this.switchBackground is null || this.knobContainer is null)
        {
            return;
        }

        Brush fillBrush;
        Brush borderBrush;
        Brush knobFill = KnobFill;
        // Only true counts as checked; an indeterminate null keeps the knob at zero margin, like
        // false.
        Thickness knobMargin = IsChecked == true ? KnobCheckedMargin : new Thickness(0, 0, 0, 0);

        // The disabled state ignores the checked colours and KnobFill and uses fixed grey brushes
        // instead. It keeps the knob position and the unchecked border brush.
        if (!IsEnabled)
        {
            fillBrush = new SolidColorBrush(Color.FromRgb(170, 170, 170));
            knobFill = new SolidColorBrush(Color.FromRgb(204, 204, 204));
            borderBrush = SwitchBorderBrush;
        }
        else
        {
            fillBrush = SwitchFill;
            borderBrush = SwitchBorderBrush;

            if (IsChecked == true)
            {
                fillBrush = SwitchCheckedFill;
                borderBrush = SwitchCheckedBorderBrush;
            }
        }

        if (animate)
        {
            // Acceleration and deceleration ratios of 0.3 ease the move in over the first 60 ms
            // and out over the last 60 ms of the 200 ms.
            var knobMarginAnimation = new ThicknessAnimation(knobMargin, TimeSpan.FromMilliseconds(200))
            {
                AccelerationRatio = 0.3,
                DecelerationRatio = 0.3
            };

            this.knobContainer.BeginAnimation(FrameworkElement.MarginProperty, knobMarginAnimation);

            // The mask fades in while the pointer is over the control and fades out otherwise.
            // With no Highlight brush, the mask opacity is left untouched.
            if (IsMouseOver && Highlight is not null)
            {
                DoubleAnimation opacityAnimation = new DoubleAnimation(1, TimeSpan.FromMilliseconds(200));
                this.mask?.BeginAnimation(OpacityProperty, opacityAnimation);
            }
            else if (!IsMouseOver && Highlight is not null)
            {
                DoubleAnimation opacityAnimation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
                this.mask?.BeginAnimation(OpacityProperty, opacityAnimation);
            }
            
            // Colour animation needs a SolidColorBrush that can be modified. A brush from the
            // template or a style may be frozen, so it is cloned; after the first animated change,
            // the stored currentColor is reused instead.
            if (this.switchBackground.Background is SolidColorBrush background)
            {
                background = (SolidColorBrush)this.switchBackground.Background.Clone();

                if (this.currentColor is not null)
                {
                    background = this.currentColor;
                }

                switchBackground.Background = background;

                // On this path, a target that is not a SolidColorBrush, null included, leaves the
                // current background colour in place.
                if (background is not null && fillBrush is SolidColorBrush color)
                {
                    var colorAnimation = new ColorAnimation(color.Color, TimeSpan.FromMilliseconds(200));

                    // BeginAnimation on a frozen brush throws, so in that case the colour stays as
                    // it is.
                    if (!background.IsFrozen && !background.IsSealed) {
                        background.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
                    }
                    this.currentColor = background;
                }
            }
            else
            {
                // A background that is not a solid colour, such as a gradient or no brush, cannot
                // be colour-animated, so the target brush is swapped in directly.
                this.switchBackground.Background = fillBrush;
            }
        }
        else
        {
            // Instant path, used by template application and resizes.
            this.knobContainer.Margin = knobMargin;
            switchBackground.Background = fillBrush;
        }

        // Border brush and thickness are never animated and are applied on both paths.
        this.switchBackground.BorderBrush = borderBrush;
        this.switchBackground.BorderThickness = new Thickness(SwitchBorderThickness);
        
        // The knob part is optional. When the control is disabled, knobFill holds the lighter grey
        // chosen above.
        if (knob is not null)
        { 
            this.knob.Background = knobFill;
            this.knob.BorderBrush = KnobBorderBrush;
            this.knob.BorderThickness = new Thickness(KnobBorderThickness);
        }
    }
}
