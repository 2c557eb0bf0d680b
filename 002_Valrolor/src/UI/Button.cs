using System.Windows;
using System.Windows.Controls;

namespace Valrolor.UI;

/// <summary>
/// Bouton avec rayon de bordure personnalisable.
/// </summary>
public class Button : ButtonBase
{
    /// <summary>
    /// The default radius is 5. There is no change callback, so the control template has to bind to
    /// this property for it to show.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(Button),
            new PropertyMetadata(new CornerRadius(5)));

    /// <summary>
    /// Glyph shown by the template in place of the content (for example "&#xE898;").
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(Button), new PropertyMetadata(""));

    static Button()
    {
        // Without this, the control would keep the base type's style key and would not pick up a
        // style keyed to this Button.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}
