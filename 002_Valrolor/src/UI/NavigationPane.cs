/*
 * Provides a content control whose template switches between "Expanded" and "Collapsed" visual
 * states, driven by the two-way IsExpanded property. A template part named PART_Toggle, when it is
 * a RoundButton, flips IsExpanded on click. Visual states change only once the control is loaded
 * and outside the designer. Changes to IsExpanded animate when the system allows client-area
 * animation, while loading and applying the template jump straight to the current state. The width
 * properties are stored and validated here but not read by this class.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Valrolor.UI;

[TemplatePart(Name = "PART_Toggle", Type = typeof(RoundButton))]
public class NavigationPane : ContentControl
{
    /// <summary>
    /// Defaults to true, and every change, including one from the toggle, requests an animated
    /// state change.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
        nameof(IsExpanded), typeof(bool), typeof(NavigationPane),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            static (source, args) => ((NavigationPane)source).UpdateExpansionState(true)));

    /// <summary>
    /// IsValidWidth rejects NaN, infinity, zero and negative values, so setting one throws instead
    /// of storing it.
    /// </summary>
    public static readonly DependencyProperty ExpandedWidthProperty = DependencyProperty.Register(
        nameof(ExpandedWidth), typeof(double), typeof(NavigationPane), new PropertyMetadata(216d),
        IsValidWidth);

    public static readonly DependencyProperty CollapsedWidthProperty = DependencyProperty.Register(
        nameof(CollapsedWidth), typeof(double), typeof(NavigationPane), new PropertyMetadata(56d),
        IsValidWidth);

    public static readonly DependencyProperty ToggleButtonLabelProperty = DependencyProperty.Register(
        nameof(ToggleButtonLabel), typeof(string), typeof(NavigationPane), new PropertyMetadata(string.Empty));

    private RoundButton? toggleButton;

    /// <summary>
    /// Points the default style lookup at this type, so the theme's NavigationPane style and its
    /// template are applied.
    /// </summary>
    static NavigationPane() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationPane), new FrameworkPropertyMetadata(typeof(NavigationPane)));

    /// <summary>
    /// UpdateExpansionState returns early before Loaded, so this applies the initial state, without
    /// animation, once the control is live.
    /// </summary>
    public NavigationPane() => Loaded += (_, _) => UpdateExpansionState(false);

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public double ExpandedWidth
    {
        get => (double)GetValue(ExpandedWidthProperty);
        set => SetValue(ExpandedWidthProperty, value);
    }

    public double CollapsedWidth
    {
        get => (double)GetValue(CollapsedWidthProperty);
        set => SetValue(CollapsedWidthProperty, value);
    }

    public string ToggleButtonLabel
    {
        get => (string)GetValue(ToggleButtonLabelProperty);
        set => SetValue(ToggleButtonLabelProperty, value);
    }

    public override void OnApplyTemplate()
    {
        // Unhooks the previous part so that reapplying a template does not leave a second Click
        // handler or a stale button attached.
        if (toggleButton is not null)
            toggleButton.Click -= OnToggleClick;

        base.OnApplyTemplate();
        toggleButton = GetTemplateChild("PART_Toggle") as RoundButton;

        if (toggleButton is not null)
            toggleButton.Click += OnToggleClick;

        UpdateExpansionState(false);
    }

    /// <summary>
    /// Clears the cached part before the new template is built, so OnApplyTemplate finds nothing to
    /// unhook and then binds the new part.
    /// </summary>
    protected override void OnTemplateChanged(ControlTemplate oldTemplate, ControlTemplate newTemplate)
    {
        if (toggleButton is not null)
            toggleButton.Click -= OnToggleClick;

        toggleButton = null;
        base.OnTemplateChanged(oldTemplate, newTemplate);
    }

    private static bool IsValidWidth(object value) =>
        value is double width && !double.IsNaN(width) && !double.IsInfinity(width) && width > 0;

    private void UpdateExpansionState(bool animate)
    {
        // Skips state changes before load and in the designer; at runtime, the Loaded handler and
        // OnApplyTemplate reapply the state later without animation.
        if (!IsLoaded || DesignerProperties.GetIsInDesignMode(this))
            return;

        var useAnimation = animate && SystemParameters.ClientAreaAnimation;
        VisualStateManager.GoToState(this, IsExpanded ? "Expanded" : "Collapsed", useAnimation);
    }

    /// <summary>
    /// SetCurrentValue keeps any binding on IsExpanded intact, and the two-way default pushes the
    /// new value back to its source.
    /// </summary>
    private void OnToggleClick(object sender, RoutedEventArgs e) =>
        SetCurrentValue(IsExpandedProperty, !IsExpanded);
}
