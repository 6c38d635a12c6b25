/*
 * Wraps a Camera with a selection flag, and the generated ToggleCommand flips IsSelected. Camera
 * must be set before Name or ModelName is read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MobileClientV2.Models;

public partial class CameraSelectionItem : ObservableObject
{
    public Camera Camera { get; set; } = null!;

    [ObservableProperty]
    private bool isSelected;

    public string Name => Camera.Name;

    public string ModelName => Camera.ModelName;

    [RelayCommand]
    private void Toggle()
    {
        IsSelected = !IsSelected;
    }
}
