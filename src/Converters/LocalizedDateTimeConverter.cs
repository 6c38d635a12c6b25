/*
 * Formats a bound DateTime as text with the Format pattern and the culture from Localizer,
 * ignoring the culture the binding passes in.
 */
using Microsoft.Maui.Controls;
using System;
using System.Globalization;

namespace MobileClientV2.Converters;
public class LocalizedDateTimeConverter : Microsoft.Maui.Controls.IValueConverter
{
    public string Format { get; set; } = "G"; // стандартний формат: короткий datetime

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if(value is DateTime dt)
        {
            return dt.ToString(Format, Localizer.GetCultureInfo());
        }
        // Anything that is not a DateTime, null included, shows as empty text.
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
}
