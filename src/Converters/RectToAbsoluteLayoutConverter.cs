/*
 * Maps a model rectangle to a MAUI Rect by dividing each field by 100. For example, X=25 and
 * Width=50 become 0.25 and 0.5.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Graphics;

namespace MobileClientV2.Converters;
public class RectToAbsoluteLayoutConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or differently typed value gives a zero-sized rectangle at the origin.
        if(value is not MobileClientV2.Models.Xml.Rect positionRect)
        {
            // fallback: пустий Rect
            return new Rect(0, 0, 0, 0);
        }

        return new Rect(
            positionRect.X / 100.0,
            positionRect.Y / 100.0,
            positionRect.Width / 100.0,
            positionRect.Height / 100.0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
