namespace MobileClientV2.Interfaces
{
    public interface ICameraStreamInfoOverlayService
    {
        void Show();
        void Update(string text, bool warning);
        /// <summary>
        /// Positions the overlay relative to the given Android view.
        /// </summary>
        void UpdatePosition(Android.Views.View anchorView);
        void Hide();
    }
}
