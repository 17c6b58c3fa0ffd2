/*
 * Treats a positive int as true: 3 gives true, while 0 and -2 give false. Null or a non-int value
 * also gives false. Back-conversion maps true to 1 and false to 0, so a count round-trips only as
 * 0 or 1.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Cajas.UI.Helpers
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int i)
            {
                return i > 0;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return b ? 1 : 0;
            }
            return 0;
        }
    }
}
