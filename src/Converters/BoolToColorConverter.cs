/*
 * Picks one of two bound colors by a bool: values[0] is the flag, values[1] the color for true and
 * values[2] the color for false.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Graphics;

namespace MobileClientV2.Converters;
public class BoolToColorConverter : Microsoft.Maui.Controls.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Fewer than three bound values gives gray. A flag that is not a bool counts as false, and
        // a slot that is not a Color keeps the white or gray default.
        if(values == null || values.Length < 3)
            return Colors.Gray;

        bool flag = values[0] is bool b && b;
        Color colorTrue = Colors.White;
        Color colorFalse = Colors.Gray;

        if(values[1] is Color t)
            colorTrue = t;
        if(values[2] is Color f)
            colorFalse = f;

        return flag ? colorTrue : colorFalse;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
