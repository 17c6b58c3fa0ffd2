/*
 * Turns a bool into display text, either from the TrueValue and FalseValue properties or from a
 * binding parameter such as "Activo|Inactivo", which takes priority. A value that is not a bool
 * always gives FalseValue, even when a parameter is present. Conversion is one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Cajas.UI.Helpers;

/// <summary>Converts a bool to a string based on two configured values.</summary>
public class BoolToStringConverter : IValueConverter
{
    public string TrueValue { get; set; } = "Sí";
    public string FalseValue { get; set; } = "No";

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Support parameter format "trueStr|falseStr"
        if (parameter is string param && param.Contains('|'))
        {
            var splitParams = param.Split('|');
            // Contains('|') guarantees at least two parts. With "Sí|No|x", true gives "Sí" and the
            // third part is ignored.
            if (value is bool bTF)
                return bTF ? splitParams[0] : splitParams[1];
        }

        if (value is bool b)
            return b ? TrueValue : FalseValue;

        return FalseValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
