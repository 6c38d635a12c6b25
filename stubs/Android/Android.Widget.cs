// Stand-in for Android: the Android.Widget and AndroidX widget types that src/ calls. A shown PopupWindow is listed in
// PopupWindow.Showing so the device program can print it and tap its buttons.
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class ImageView : View
    {
        public ImageView(Context? context) : base(context) { }
        public Color? ColorFilter { get; private set; }
        public void SetColorFilter(Color color) => ColorFilter = color;
        public void ClearColorFilter() => ColorFilter = null;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context? context) : base(context) { }
    }

    public class TextView : View
    {
        public TextView(Context? context) : base(context) { }
        public string? Text { get; set; }
        public float TextSize { get; set; } = 14f;
        public Typeface? Typeface { get; set; }
        public GravityFlags Gravity { get; set; }
        public Android.Text.TextUtils.TruncateAt? Ellipsize { get; set; }
        public Color TextColor { get; private set; }
        public ColorStateList? BackgroundTintList { get; set; }
        public Drawable? TextCursorDrawable { get; set; }
        public Drawable? TextSelectHandleLeft { get; set; }
        public Drawable? TextSelectHandleRight { get; set; }
        public Drawable? TextSelectHandle { get; set; }
        public void SetTextColor(Color color) => TextColor = color;
        public void SetTypeface(Typeface? typeface, TypefaceStyle style) => Typeface = Typeface.Create(typeface, style);
        /// <summary>
        /// These setters do nothing in this stub, unlike Android, where they change the text's line
        /// wrapping, scrolling, font padding, minimum size, capitalization and highlight color.
        /// </summary>
        public void SetSingleLine(bool singleLine) { }
        public void SetHorizontallyScrolling(bool whether) { }
        public void SetIncludeFontPadding(bool includePad) { }
        public void SetMinWidth(int minPixels) { }
        public void SetMinHeight(int minPixels) { }
        public void SetAllCaps(bool allCaps) { }
        public void SetHighlightColor(Color color) { }
    }

    public class Button : TextView
    {
        public Button(Context? context) : base(context) { }
    }

    public class EditText : TextView
    {
        public EditText(Context? context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context? context) : base(context) { }
        public Orientation Orientation { get; set; }
        public GravityFlags Gravity { get; private set; }
        public void SetGravity(GravityFlags gravity) => Gravity = gravity;

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context? context) : base(context) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) => Gravity = gravity;
            public GravityFlags Gravity { get; set; }
        }
    }

    public class PopupWindow : Java.Lang.Object
    {
        private static readonly List<PopupWindow> ShowingList = new();

        public PopupWindow(View contentView, int width, int height, bool focusable)
        {
            ContentView = contentView;
            Width = width;
            Height = height;
            Focusable = focusable;
        }

        // The popup windows on screen now, oldest first.
        public static PopupWindow[] Showing { get { lock (ShowingList) return ShowingList.ToArray(); } }

        public View ContentView { get; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Focusable { get; set; }
        public bool OutsideTouchable { get; set; }
        public bool Touchable { get; set; } = true;
        public bool ClippingEnabled { get; set; } = true;
        public float Elevation { get; set; }
        public bool IsShowing { get; private set; }
        public Drawable? BackgroundDrawable { get; private set; }

        public void SetBackgroundDrawable(Drawable? background) => BackgroundDrawable = background;

        /// <summary>
        /// The parent, gravity and offsets are ignored in this stub, unlike Android, which places
        /// the window by them.
        /// </summary>
        public void ShowAtLocation(View parent, GravityFlags gravity, int x, int y)
        {
            if (IsShowing) return;
            IsShowing = true;
            lock (ShowingList) ShowingList.Add(this);
        }

        /// <summary>
        /// Does nothing in this stub, unlike Android, which applies changed popup settings to the
        /// shown window.
        /// </summary>
        public void Update() { }
        /// <summary>
        /// Only the width and height are stored; x and y are ignored, unlike Android, which also
        /// moves the shown window.
        /// </summary>
        public void Update(int x, int y, int width, int height)
        {
            Width = width;
            Height = height;
        }

        public void Dismiss()
        {
            IsShowing = false;
            lock (ShowingList) ShowingList.Remove(this);
        }
    }
}

namespace Android.Text
{
    public static class TextUtils
    {
        public enum TruncateAt { Start, Middle, End, Marquee }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class AppCompatEditText : Android.Widget.EditText
    {
        public AppCompatEditText(Context? context) : base(context) { }
    }

    public class Toolbar : ViewGroup
    {
        public Toolbar(Context? context) : base(context) { }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    public class DrawerLayout : ViewGroup
    {
        public const int LockModeUnlocked = 0;
        public const int LockModeLockedClosed = 1;
        private readonly List<IDrawerListener> _listeners = new();

        public DrawerLayout(Context? context) : base(context) { }

        public int DrawerLockMode { get; private set; }
        /// <summary>
        /// Only the mode is stored in this stub; on Android this sets both the left and right
        /// drawers, and a locked-closed mode also closes an open drawer.
        /// </summary>
        public void SetDrawerLockMode(int lockMode) => DrawerLockMode = lockMode;
        public void AddDrawerListener(IDrawerListener listener) => _listeners.Add(listener);

        // The user's drag of the drawer: tells the listeners the slide offset, and closed at 0.
        public void Slide(View drawerView, float offset)
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener.OnDrawerSlide(drawerView, offset);
                if (offset <= 0f) listener.OnDrawerClosed(drawerView);
                else if (offset >= 1f) listener.OnDrawerOpened(drawerView);
            }
        }

        public interface IDrawerListener
        {
            void OnDrawerSlide(View drawerView, float slideOffset);
            void OnDrawerOpened(View drawerView);
            void OnDrawerClosed(View drawerView);
            void OnDrawerStateChanged(int newState);
        }
    }
}

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView : ViewGroup
    {
        public RecyclerView(Context? context) : base(context) { }
    }
}

namespace AndroidX.Core.View
{
    public static class WindowCompat
    {
        public static WindowInsetsControllerCompat GetInsetsController(Window window, Android.Views.View view) => new(window);
    }

    public sealed class WindowInsetsControllerCompat : Java.Lang.Object
    {
        public const int BehaviorDefault = 1;
        public const int BehaviorShowTransientBarsBySwipe = 2;
        private readonly Window _window;

        internal WindowInsetsControllerCompat(Window window) => _window = window;

        public int SystemBarsBehavior { get; set; }

        // Hidden system bars are kept on the window so the device program can show them.
        public void Hide(int types) => HiddenBars[_window] = HiddenBars.GetValueOrDefault(_window) | types;
        public void Show(int types) => HiddenBars[_window] = HiddenBars.GetValueOrDefault(_window) & ~types;

        public static Dictionary<Window, int> HiddenBars { get; } = new();
    }

    public static class WindowInsetsCompat
    {
        public static class Type
        {
            public static int StatusBars() => 1;
            public static int NavigationBars() => 2;
            public static int SystemBars() => StatusBars() | NavigationBars();
        }
    }
}
