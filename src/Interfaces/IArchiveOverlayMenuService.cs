/*
 * Contract for an archive overlay menu. Show, Hide, Toggle and Update take an
 * ArchiveOverlayMenuState, and HideImmediately sits beside Hide. Clicked commands are reported as
 * strings and timeline picks as times.
 */
using MobileClientV2.Models;

namespace MobileClientV2.Interfaces
{
    public interface IArchiveOverlayMenuService
    {
        event Action<string> CommandClicked;
        event Action<DateTime> TimelineTimeSelected;

        bool IsVisible { get; }

        void Show(ArchiveOverlayMenuState state);
        void Hide();
        void Toggle(ArchiveOverlayMenuState state);

        void Update(ArchiveOverlayMenuState state);

        void HideImmediately();
    }
}
