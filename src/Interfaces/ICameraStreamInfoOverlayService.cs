using MobileClientV2.Models;

namespace MobileClientV2.Interfaces
{
    public interface ICameraStreamInfoOverlayService
    {
        void Show();
        void Update(string text, bool warning);
        /// <summary>
        /// Shows the info in its status colour, positioned at the anchor when one is given.
        /// </summary>
        void Show(Android.Views.View? anchorView, CameraStreamInfo info);
        /// <summary>
        /// Positions the overlay relative to the given Android view.
        /// </summary>
        void UpdatePosition(Android.Views.View anchorView);
        void Hide();
    }
}
