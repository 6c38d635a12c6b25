/*
 * Stacks an image and a red-outlined box in an AbsoluteLayout, both using proportional layout
 * flags. The image is stretched with Aspect.Fill over the whole view, whatever its own aspect
 * ratio. As a result, proportional box bounds map straight onto picture coordinates.
 * RectToAbsoluteLayoutConverter turns DetectionRect into those bounds through a binding to this
 * view.
 */
using MobileClientV2.Converters;

namespace MobileClientV2.Graphics.Common;

// Event frame with its detection box drawn over it; the frame fills the view, so the box's
// percent rectangle lines up with the picture.
public class EventFrameView : ContentView
{
    public static readonly BindableProperty ImageSourceProperty =
        BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(EventFrameView));

    public static readonly BindableProperty DetectionRectProperty =
        BindableProperty.Create(nameof(DetectionRect), typeof(Models.Xml.Rect), typeof(EventFrameView));

    public EventFrameView()
    {
        var image = new Image { Aspect = Aspect.Fill };
        image.SetBinding(Image.SourceProperty, new Binding(nameof(ImageSource), source: this));

        var box = new Border { Stroke = Colors.Red, StrokeThickness = 2, BackgroundColor = Colors.Transparent };
        box.SetBinding(AbsoluteLayout.LayoutBoundsProperty,
            new Binding(nameof(DetectionRect), source: this, converter: new RectToAbsoluteLayoutConverter()));
        // With AbsoluteLayoutFlags.All, the x, y, width and height from the converter are all read
        // as fractions of the layout, so 0.5 means half.
        AbsoluteLayout.SetLayoutFlags(box, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);

        var layout = new AbsoluteLayout { image, box };
        AbsoluteLayout.SetLayoutBounds(image, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(image, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
        Content = layout;
    }

    public ImageSource? ImageSource
    {
        get => (ImageSource?)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public Models.Xml.Rect? DetectionRect
    {
        get => (Models.Xml.Rect?)GetValue(DetectionRectProperty);
        set => SetValue(DetectionRectProperty, value);
    }
}
