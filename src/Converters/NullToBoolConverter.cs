/*
 * Reports whether a bound value is non-null, so an empty string or a zero still counts as present
 * and gives true.
 */
using System;
using System.Globalization;

namespace MobileClientV2.Converters;
public class NullToBoolConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (value != null); // якщо об'єкт є — true, якщо null — false
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
