using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DorvaTra.Connector.UI.Services;

namespace DorvaTra.Connector.UI;

public class StatusColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The bound value must be a ConnectorStatus: another type throws InvalidCastException, and
        // null throws NullReferenceException on unboxing.
        var status = (ConnectorStatus)value;
        // Any status not listed falls back to gray, and each call creates a new brush.
        return status switch
        {
            ConnectorStatus.Offline => new SolidColorBrush(Colors.Red),
            ConnectorStatus.Online => new SolidColorBrush(Colors.Green),
            ConnectorStatus.Syncing => new SolidColorBrush(Colors.Orange),
            _ => new SolidColorBrush(Colors.Gray)
        };
    }

    /// <summary>
    /// Only one-way binding works, because converting a brush back into a status throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
