/*
 * A Button subclass whose default style is found by its own type key, so a theme can style it
 * separately.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valrolor.UI;

public class RoundButton : Button
{
    static RoundButton()
    {
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(RoundButton), new FrameworkPropertyMetadata(typeof(RoundButton)));
    }

    public RoundButton()
    {

    }
}
