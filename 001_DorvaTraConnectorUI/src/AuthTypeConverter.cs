/*
 * Turns an authentication-type value into a French label for WPF bindings, for display only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DorvaTra.Connector.UI
{
    public class AuthTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching is on the string form, so an integer 0 or the string "0" both give the SQL
            // label; null, or any other value, gives "Inconnu".
            return value?.ToString() switch
            {
                "0" => "Authentification SQL",
                "1" => "Authentification Windows",
                _ => "Inconnu"
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A two-way binding that writes back would throw here.
            throw new NotSupportedException();
        }
    }
}
