/*
 * Converts between an enum value and a bool that is true when the value is the enum member named
 * by the converter parameter. Converting back gives that member when the bool is true, and leaves
 * the source unchanged when it is false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VisionApiDotNet.Mnemonic
{
    public class BoolToEnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var parameterString = parameter as string;
            if (parameterString == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Values that are not a named member of their enum type give UnsetValue instead of a
            // bool.
            if (!Enum.IsDefined(value.GetType(), value))
            {
                return DependencyProperty.UnsetValue;
            }

            // Example: value Mode.B with parameter "B" gives true, and with parameter "A" gives
            // false.
            var check = (int)Enum.Parse(value.GetType(), parameterString);
            return check == (int)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var parameterString = parameter as string;
            if (parameterString != null)
            {
                // A false value means the control was cleared, so nothing is written back. This
                // keeps a cleared option from overwriting the member another option set.
                if (value is bool && !(bool)value)
                {
                    return Binding.DoNothing;
                }

                // A true value, or any non-bool value, parses the parameter into the target enum
                // type.
                return Enum.Parse(targetType, parameterString);
            }
            return DependencyProperty.UnsetValue;
        }
    }
}
