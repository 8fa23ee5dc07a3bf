/*
 * Maps an integer status to a brush for bindings: 0 red, 1 green, 2 orange, and any other integer
 * gray.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DorvaTra.Connector.UI
{
    public class StatusColorConverter : IValueConverter
    {
        /// <summary>
        /// The value is unboxed straight to int, so a null or non-int value throws. For example, 3
        /// or -1 fall to the default and give gray.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Le nombre reçu depuis votre ViewModel C# : 0=Erreur, 1=OK, 2=Warn
            int status = (int)value;

            switch (status)
            {
                case 0: return new SolidColorBrush(Colors.Red);   // Erreur
                case 1: return new SolidColorBrush(Colors.Green); // OK
                case 2: return new SolidColorBrush(Colors.Orange);// Warning
                default: return new SolidColorBrush(Colors.Gray); // Rien
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; a TwoWay binding through this converter throws.
            throw new NotSupportedException();
        }
    }
}
