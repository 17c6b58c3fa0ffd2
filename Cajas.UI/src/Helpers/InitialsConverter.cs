/*
 * Builds upper-case initials from a name for avatar-style display, using at most the first two
 * space-separated words. For example, "ana maria lopez" gives "AM" and "  juan " gives "J", while
 * null, blank or non-string values give "?".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Cajas.UI.Helpers
{
    public class InitialsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string fullName && !string.IsNullOrWhiteSpace(fullName))
            {
                // RemoveEmptyEntries drops repeated spaces, so every part has at least one
                // character and Substring(0, 1) is always valid.
                var parts = fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1)
                    return parts[0].Substring(0, 1).ToUpper();
                return (parts[0].Substring(0, 1) + parts[1].Substring(0, 1)).ToUpper();
            }
            return "?";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
