/*
 * Reduces several bound numbers to one double, walking them left to right under relational
 * operators given in the converter parameter. Values that are not numeric are dropped before
 * pairing, so the operator list lines up with the remaining numbers only. An empty result or any
 * exception returns 0.0, while a missing or non-string parameter returns the first number
 * unchanged.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace Valrolor.Converters;

public class NumericComparer : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            // Convertit tous les objets valides en double
            var dblArray = values
                .Where(v => v is double || double.TryParse(v?.ToString(), out _))
                .Select(v => System.Convert.ToDouble(v))
                .ToArray();

            if (dblArray.Length == 0)
                return 0.0;

            // La première valeur sert de référence
            double result = dblArray[0];

            // Analyse des opérateurs relationnels dans le paramètre
            if (parameter is not string operandStr)
                return result;

            // Regex.Escape leaves the hyphen alone, so it is escaped by hand; otherwise the hyphen
            // between the bar and the apostrophe would form a range inside the character class.
            var escapedChars = Regex.Escape(",;:/\\|-'+\"").Replace("-", "\\-");
            // Any of these characters separates operators, which means + and - themselves can
            // never be operators; >;> and >,> split the same way.
            var reltionshipOperator = Regex.Replace(operandStr, $"[{escapedChars}]", ";");
            var operatorArray = reltionshipOperator.Split([";"], StringSplitOptions.RemoveEmptyEntries);

            // Applique les opérations dans l’ordre
            for (int i = 1; i < dblArray.Length; i++)
            {
                // Fewer operators than remaining values stops the walk and returns the result so
                // far.
                if ((i - 1) > operatorArray.Length - 1)
                    return result;

                string op = operatorArray[i - 1].Trim();

                switch (op)
                {
                    case ">":
                        // Keeps the larger of the two, a running maximum: values 3, 7, 5 with >;>
                        // give 7.
                        if (!(result > dblArray[i]))
                            result = dblArray[i];
                        break;

                    case "<":
                        if (!(result < dblArray[i]))
                            result = dblArray[i];
                        break;

                    case "=" or "==":
                        if (result != dblArray[i])
                            result = dblArray[i];
                        break;

                    case "<>" or "!=":
                        if (result == dblArray[i])
                            result = dblArray[i];
                        break;

                    default:
                        // Opérateur non reconnu : on retourne simplement la valeur courante
                        return result;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[CompareConverter] Error: " + ex.Message);
            return 0.0;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return null;
    }
}
