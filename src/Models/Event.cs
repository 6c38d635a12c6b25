/*
 * Holds one event reported for a camera on a server, with descriptions in several forms, a
 * rectangle and an optional frame image. Only FrameSource raises change notifications; the other
 * properties are plain.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MobileClientV2.Enums;
using MobileClientV2.Models.Xml;

namespace MobileClientV2.Models;

public class Event : ObservableObject
{
    private ImageSource? _frameSource;

    public int ServerID { get; set; }

    public string ID { get; set; }

    public CameraEventType Type { get; set; }

    public string TypeDescription { get; set; }

    public string Level { get; set; }

    public DateTime Time { get; set; }

    public string CameraId { get; set; }

    public string CameraName { get; set; }

    public string ShortDescription { get; set; }

    public string LongDescription { get; set; }

    public string CsvDescription { get; set; }

    public bool IsFrameAttached { get; set; }

    public Xml.Rect Rect { get; set; }

    public ImageSource? FrameSource
    {
        get => _frameSource;
        set
        {
            // SetProperty returns true only when the value actually changed, so HasFrameSource is
            // announced again only in that case.
            if (SetProperty(ref _frameSource, value))
                OnPropertyChanged(nameof(HasFrameSource));
        }
    }

    public bool HasFrameSource => FrameSource is not null;
}
