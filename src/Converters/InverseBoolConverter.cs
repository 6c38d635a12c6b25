/*
 * Negates a bound bool in both directions. Any value that is not a bool, null included, becomes
 * false rather than true.
 */
using Microsoft.Maui.Controls;
using System;
using System.Globalization;

namespace MobileClientV2.Converters;
public class InverseBoolConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is bool b && !b;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is bool b && !b;
    }
}
