using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Cajas.UI.Helpers
{
    /// <summary>
    /// Hides an element when the bound value is null or a blank string, for example "" or "   "
    /// collapse. Any other value, including 0 or false, is Visible. Collapsed removes the element
    /// from layout rather than leaving an empty space.
    /// </summary>
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Handle both null and whitespace/empty strings
            if (value is string s)
                return string.IsNullOrWhiteSpace(s) ? Visibility.Collapsed : Visibility.Visible;
            return value == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
