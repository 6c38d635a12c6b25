namespace MobileClientV2.Models.Xml;

/// <summary>
/// Detection box of an event, in percent of the frame.
/// </summary>
public class Rect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
