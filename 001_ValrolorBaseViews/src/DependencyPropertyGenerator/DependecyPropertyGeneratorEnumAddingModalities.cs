/*
 * Four internal enums whose members and numbers match WPF's BindingMode, LocalizationCategory,
 * RoutingStrategy and UpdateSourceTrigger member for member, so a value of one can be converted to
 * its WPF counterpart by number.
 */
namespace DependencyPropertyGenerator
{   
    internal enum DefaultBindingMode
    {
        TwoWay = 0,
        OneWay = 1,
        OneTime = 2,
        OneWayToSource = 3,
        Default = 4
    }

    internal enum Localizability
    {
        None = 0,
        Text = 1,
        Title = 2,
        Label = 3,
        Button = 4,
        CheckBox = 5,
        ComboBox = 6,
        ListBox = 7,
        Menu = 8,
        RadioButton = 9,
        ToolTip = 10,
        Hyperlink = 11,
        TextFlow = 12,
        XmlData = 13,
        Font = 14,
        Inherit = 15,
        Ignore = 16,
        NeverLocalize = 17
    }

    internal enum RoutedEventStrategy
    {
        Tunnel = 0,
        Bubble = 1,
        Direct = 2
    }

    internal enum SourceTrigger
    {
        Default = 0,
        PropertyChanged = 1,
        LostFocus = 2,
        Explicit = 3
    }
}
