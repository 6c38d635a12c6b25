/*
 * Contract for a camera overlay menu. Show, Hide, Toggle and Update take a CameraOverlayMenuState,
 * and clicked commands are reported as strings.
 */
using MobileClientV2.Models;

namespace MobileClientV2.Interfaces
{
    public interface ICameraOverlayMenuService
    {
        event Action<string> CommandClicked;

        bool IsVisible { get; }

        void Show(CameraOverlayMenuState state);
        void Hide();
        void Toggle(CameraOverlayMenuState state);

        void Update(CameraOverlayMenuState state);
    }
}
