/*
 * Binding converter that yields true when the bound string differs from the converter parameter;
 * it converts one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace VisionApiDotNet.Mnemonic
{
	public class NotCondition : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			=> (string)parameter != (string)value;
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			=> throw new NotSupportedException();
	}
}
