/*
 * Wraps a CamerasPageSource as a selectable list entry. The kind flags all derive from the
 * source's Type, while Title is copied once into an observable property and can then change
 * without touching the source.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MobileClientV2.Enums;

namespace MobileClientV2.Models;

public partial class CamerasSourceOption : ObservableObject
{
    public CamerasPageSource Source { get; }

    public CamerasSourceType Type => Source.Type;
    public bool IsAllCameras => Type == CamerasSourceType.AllCameras;
    /// <summary>
    /// Local and shared profiles both count as profiles; IsLocalProfile and IsSharedProfile tell
    /// them apart.
    /// </summary>
    public bool IsProfile => Type == CamerasSourceType.LocalProfile || Type == CamerasSourceType.SharedProfile;
    public bool IsServer => Type == CamerasSourceType.Server;
    public bool IsLocalProfile => Type == CamerasSourceType.LocalProfile;
    public bool IsSharedProfile => Type == CamerasSourceType.SharedProfile;

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private bool isSelected;

    public CamerasSourceOption(CamerasPageSource source, bool isSelected = false)
    {
        ArgumentNullException.ThrowIfNull(source);

        Source = source;
        Title = source.Title;
        IsSelected = isSelected;
    }
}
