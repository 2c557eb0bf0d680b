/*
 * Folds the bound values into one number using the arithmetic operators listed in the converter
 * parameter, then returns it as the binding's target type. Zero values, including values that fail
 * to convert, are never applied as operands, and the first non-zero value seeds the result.
 * Without a string parameter no values are read and the result is 0.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valrolor.Converters
{
    public class Operate : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double result = 0;
            int index = 0;

            string currentOperator = string.Empty;
            bool initialized = false;
            bool applyAbs = false;

            if (parameter is string operateurStr)
            {
                var tokens = operateurStr.Split(';');
                var operatorsList = new List<string>();

                // Process tokens: "abs" in any position enables the absolute value; every other token is an operator
                foreach (var token in tokens)
                {
                    // abs may appear anywhere in the list, in any letter case, and is removed so
                    // it does not take an operator slot.
                    if (string.Equals(token, "abs", StringComparison.OrdinalIgnoreCase))
                    {
                        applyAbs = true;
                    }
                    else
                    {
                        operatorsList.Add(token);
                    }
                }

                foreach (var val in values)
                {
                    // Once the index passes the last operator, the previous operator stays in
                    // effect for later values.
                    if (index <= operatorsList.Count - 1)
                        currentOperator = operatorsList[index];

                    // Conversion sécurisée en double
                    double num;
                    try
                    {
                        var cult = culture ?? CultureInfo.CurrentCulture;
                        num = System.Convert.ToDouble(val, cult);
                    }
                    catch
                    {
                        num = 0;
                    }

                    // A zero still advances the index, so a leading 0 shifts the pairing: values
                    // 0, 10, 4 with -;+ seed 10 and then add 4, giving 14.
                    if (num != 0)
                    {
                        if (!initialized)
                        {
                            // Premier opérande non nul → initialisation
                            result = num;
                            initialized = true;
                            // continue skips index++, so the seeding value consumes no operator:
                            // values 10, 4, 2 with -;+ give 10 - 4 + 2 = 8.
                            continue;
                        }
                        else
                        {
                            // An operator other than these four leaves the result unchanged.
                            switch (currentOperator)
                            {
                                case "+": result += num; break;
                                case "-": result -= num; break;
                                case "*": result *= num; break;
                                case "/": result /= num; break;
                            }
                        }
                    }

                    index++;
                }
            }

            if (applyAbs)
            {
                result = Math.Abs(result);
            }

            // Thickness is built directly as a uniform thickness, since ChangeType cannot produce
            // one.
            if (targetType == typeof(Thickness))
            {
                return new Thickness(result);
            }

            try
            {
                var cult = culture ?? CultureInfo.CurrentCulture;
                return System.Convert.ChangeType(result, targetType, cult);
            }
            catch
            {
                // A target type that ChangeType cannot reach gives null.
                return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Pas d’inversion possible en mode MultiBinding classique
            return null;
        }
    }
}
