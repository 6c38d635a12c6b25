// Stand-in for Android: the Android.Views types that src/ calls. Views keep their state in plain fields; focus, keys,
// clicks and drawing run the app's listeners for real, nothing is rendered to a screen.
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Microsoft.Maui.ApplicationModel;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum KeyEventActions { Down = 0, Up = 1 }
    public enum Keycode
    {
        Back = 4, DpadUp = 19, DpadDown = 20, DpadLeft = 21, DpadRight = 22, DpadCenter = 23,
        Space = 62, Enter = 66, ButtonA = 96, NumpadEnter = 160
    }
    public enum DescendantFocusability { BeforeDescendants = 0x20000, AfterDescendants = 0x40000, BlockDescendants = 0x60000 }
    public enum MeasureSpecMode { Unspecified = 0, Exactly = 0x40000000, AtMost = unchecked((int)0x80000000) }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, PointerDown = 5, PointerUp = 6 }
    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0, CenterHorizontal = 1, Left = 3, Right = 5, CenterVertical = 16, Center = 17, Top = 48, Bottom = 80
    }
    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0, LowProfile = 1, HideNavigation = 2, Fullscreen = 4, LayoutStable = 256,
        LayoutHideNavigation = 512, LayoutFullscreen = 1024, ImmersiveSticky = 4096, LightStatusBar = 8192,
        LightNavigationBar = 16
    }
    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 128, Fullscreen = 1024, TranslucentStatus = 0x4000000, TranslucentNavigation = 0x8000000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000)
    }
    [Flags]
    public enum SoftInput { AdjustResize = 16, AdjustPan = 32 }

    public interface IViewParent
    {
        void RequestDisallowInterceptTouchEvent(bool disallowIntercept);
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;
        private static int _lastId;
        private IOnClickListener? _onClickListener;
        private bool _willNotDraw;

        // The view that has the device's input focus (one window here).
        public static View? FocusedView { get; private set; }

        public View(Context? context) => Context = context ?? Android.App.Application.Context;

        public Context Context { get; }
        public Resources? Resources => Context.Resources;
        public int Id { get; set; } = NoId;
        public bool Focusable { get; set; }
        public bool FocusableInTouchMode { get; set; }
        public bool Clickable { get; set; }
        public bool Enabled { get; set; } = true;
        public bool DefaultFocusHighlightEnabled { get; set; } = true;
        public ViewStates Visibility { get; set; }
        public Drawable? Background { get; set; }
        public float Alpha { get; set; } = 1f;
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
        public float TranslationX { get; set; }
        public float TranslationY { get; set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }
        public ViewGroup.LayoutParams? LayoutParameters { get; set; }
        public IViewParent? Parent { get; internal set; }
        public SystemUiFlags SystemUiVisibility { get; set; }
        public WindowInsets? RootWindowInsets => new WindowInsets();
        public bool IsFocused => FocusedView == this;
        // This view or one inside it has the focus.
        public bool HasFocus
        {
            get
            {
                for (var view = FocusedView; view != null; view = view.Parent as View)
                    if (view == this)
                        return true;
                return false;
            }
        }
        public View RootView => Parent is View parent ? parent.RootView : this;

        public event EventHandler<KeyEventArgs>? KeyPress;
        public event EventHandler<FocusChangeEventArgs>? FocusChange;

        public static int GenerateViewId() => Interlocked.Increment(ref _lastId);

        /// <summary>
        /// Only this view's own flags are checked; Android also refuses focus when an ancestor's
        /// DescendantFocusability is BlockDescendants, or in touch mode when FocusableInTouchMode
        /// is off.
        /// </summary>
        public bool RequestFocus()
        {
            if (!Focusable || !Enabled || Visibility != ViewStates.Visible)
                return false;
            var old = FocusedView;
            if (old == this)
                return true;
            FocusedView = this;
            old?.FocusChange?.Invoke(old, new FocusChangeEventArgs(false));
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            return true;
        }

        public void ClearFocus()
        {
            if (FocusedView != this)
                return;
            FocusedView = null;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(false));
        }

        // Hands a key to this view's key listener (an enabled view's). The window's dispatch goes down the focus
        // chain to the focused view, so a parent's listener hears only keys sent while it has the focus itself.
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            if (KeyPress == null || !Enabled)
                return false;
            var args = new KeyEventArgs(true, e.KeyCode, e);
            KeyPress(this, args);
            return args.Handled;
        }

        public void SetOnClickListener(IOnClickListener? listener)
        {
            _onClickListener = listener;
            Clickable = true;
        }

        public virtual bool PerformClick()
        {
            if (_onClickListener == null)
                return false;
            _onClickListener.OnClick(this);
            return true;
        }

        /// <summary>
        /// Always false here; Android's default returns true for a clickable view and calls
        /// PerformClick when the finger lifts.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent? e) => false;

        protected virtual void OnDraw(Canvas canvas) { }

        public void SetWillNotDraw(bool willNotDraw) => _willNotDraw = willNotDraw;

        // Sets the size the parent gave this view, as a layout pass does.
        public void Layout(int left, int top, int right, int bottom)
        {
            // This also overwrites the measured size, which Android leaves to Measure, and no
            // layout or size-change callback runs.
            Width = right - left;
            Height = bottom - top;
            MeasuredWidth = Width;
            MeasuredHeight = Height;
        }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // With an Unspecified spec, the current laid-out size is kept, where Android's default
            // measuring uses the suggested minimum size; no OnMeasure override is called.
            MeasuredWidth = MeasureSpec.GetMode(widthMeasureSpec) == MeasureSpecMode.Unspecified ? Width : MeasureSpec.GetSize(widthMeasureSpec);
            MeasuredHeight = MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.Unspecified ? Height : MeasureSpec.GetSize(heightMeasureSpec);
        }

        // Draws the view once now; returns the number of draw calls made (for the device's screen).
        public int Draw()
        {
            if (_willNotDraw)
                return 0;
            var canvas = new Canvas();
            OnDraw(canvas);
            return canvas.DrawCalls;
        }

        /// <summary>
        /// Nothing is scheduled: OnDraw runs only when Draw is called, and no layout pass follows
        /// RequestLayout.
        /// </summary>
        public void Invalidate() { }
        public void RequestLayout() { }
        public void BringToFront() { }
        /// <summary>
        /// Padding and minimum sizes are dropped, so Measure and Layout never see them.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom) { }
        public void SetMinimumWidth(int minWidth) { }
        public void SetMinimumHeight(int minHeight) { }
        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);

        public void GetLocationInWindow(int[] location)
        {
            // Every view reports the window's origin (0, 0), whatever its place in the hierarchy.
            location[0] = 0;
            location[1] = 0;
        }

        public bool Post(Action action)
        {
            MainThread.BeginInvokeOnMainThread(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            _ = Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(action));
            return true;
        }

        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);

        public interface IOnClickListener
        {
            void OnClick(View? v);
        }

        public class KeyEventArgs : EventArgs
        {
            public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent? e)
            {
                Handled = handled;
                KeyCode = keyCode;
                Event = e;
            }
            public bool Handled { get; set; }
            public Keycode KeyCode { get; }
            public KeyEvent? Event { get; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus) => HasFocus = hasFocus;
            public bool HasFocus { get; }
        }

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
            public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
        }
    }

    public class ViewGroup : View, IViewParent
    {
        private readonly List<View> _children = new();

        public ViewGroup(Context? context) : base(context) { }

        public int ChildCount => _children.Count;
        public DescendantFocusability DescendantFocusability { get; set; } = DescendantFocusability.BeforeDescendants;
        public bool DisallowInterceptTouchEvent { get; private set; }

        public View? GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

        public void AddView(View child)
        {
            // A child that already has a parent is added anyway and not removed from its old
            // parent; Android throws IllegalStateException in that case.
            _children.Add(child);
            child.Parent = this;
        }

        public void AddView(View child, LayoutParams layoutParams)
        {
            child.LayoutParameters = layoutParams;
            AddView(child);
        }

        public void RemoveView(View child)
        {
            // A removed child that holds the focus keeps it (FocusedView is not cleared), while
            // Android's RemoveView clears the child's focus.
            if (_children.Remove(child))
                child.Parent = null;
        }

        public void RequestDisallowInterceptTouchEvent(bool disallowIntercept) => DisallowInterceptTouchEvent = disallowIntercept;

        public class LayoutParams
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }
    }

    public sealed class ViewPropertyAnimator
    {
        private readonly View _view;
        private float? _alpha, _scaleX, _scaleY, _translationY;
        private Java.Lang.IRunnable? _endAction;

        internal ViewPropertyAnimator(View view) => _view = view;

        public ViewPropertyAnimator Alpha(float value) { _alpha = value; return this; }
        public ViewPropertyAnimator ScaleX(float value) { _scaleX = value; return this; }
        public ViewPropertyAnimator ScaleY(float value) { _scaleY = value; return this; }
        public ViewPropertyAnimator TranslationY(float value) { _translationY = value; return this; }
        public ViewPropertyAnimator SetDuration(long duration) => this;
        public ViewPropertyAnimator WithEndAction(Java.Lang.IRunnable runnable) { _endAction = runnable; return this; }
        public void Cancel() => _endAction = null;

        // Nothing animates on screen here: the end values apply at once, then the end action runs.
        public void Start()
        {
            if (_alpha is float a) _view.Alpha = a;
            if (_scaleX is float sx) _view.ScaleX = sx;
            if (_scaleY is float sy) _view.ScaleY = sy;
            if (_translationY is float ty) _view.TranslationY = ty;
            var end = _endAction;
            _endAction = null;
            end?.Run();
        }
    }

    public sealed class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
        /// <summary>
        /// Always 0 here: every event counts as a first press, never as a repeat from a held key.
        /// </summary>
        public int RepeatCount => 0;
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        private readonly (float X, float Y)[] _pointers;

        private MotionEvent(MotionEventActions action, int actionIndex, (float X, float Y)[] pointers)
        {
            ActionMasked = action;
            ActionIndex = actionIndex;
            _pointers = pointers;
        }

        // Builds a touch event with the given pointer positions (the device's touch input).
        public static MotionEvent Obtain(MotionEventActions action, int actionIndex, params (float X, float Y)[] pointers)
            => new MotionEvent(action, actionIndex, pointers);

        public MotionEventActions Action => ActionMasked;
        public MotionEventActions ActionMasked { get; }
        public int ActionIndex { get; }
        public int PointerCount => _pointers.Length;
        public float GetX() => _pointers[0].X;
        public float GetY() => _pointers[0].Y;
        public float GetX(int pointerIndex) => _pointers[pointerIndex].X;
        public float GetY(int pointerIndex) => _pointers[pointerIndex].Y;
    }

    public sealed class ViewConfiguration
    {
        private ViewConfiguration(float density) => ScaledTouchSlop = (int)(8 * density);
        public int ScaledTouchSlop { get; }
        public static ViewConfiguration? Get(Context? context) => new ViewConfiguration(context?.Resources?.DisplayMetrics?.Density ?? 1f);
    }

    public sealed class WindowInsets
    {
        /// <summary>
        /// No system bar takes space in this stub, so the right inset is always 0.
        /// </summary>
        public int SystemWindowInsetRight => 0;
    }

    public interface IWindowInsetsController
    {
        void SetSystemBarsAppearance(int appearance, int mask);
    }

    public sealed class Window : Java.Lang.Object, IWindowInsetsController
    {
        public Window(Context context) => DecorView = new ViewGroup(context);

        public ViewGroup DecorView { get; }
        public WindowManagerFlags Flags { get; private set; }
        public Drawable? BackgroundDrawable { get; private set; }
        public Color StatusBarColor { get; private set; }
        public Color NavigationBarColor { get; private set; }
        public SoftInput SoftInputMode { get; private set; }
        public int SystemBarsAppearance { get; private set; }
        public IWindowInsetsController? InsetsController => this;

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void SetBackgroundDrawable(Drawable? drawable) => BackgroundDrawable = drawable;
        public void SetStatusBarColor(Color color) => StatusBarColor = color;
        public void SetNavigationBarColor(Color color) => NavigationBarColor = color;
        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
        public void SetSystemBarsAppearance(int appearance, int mask) => SystemBarsAppearance = (SystemBarsAppearance & ~mask) | (appearance & mask);
    }

    public sealed class Surface : Java.Lang.Object
    {
        public bool IsValid { get; private set; } = true;
        // What was shown on the surface: frames posted by the decoder or drawn by a canvas, and the last frame's size.
        public int FramesRendered { get; private set; }
        public int FrameWidth { get; private set; }
        public int FrameHeight { get; private set; }

        public void Release() => IsValid = false;

        public void OnFrameRendered(int width, int height)
        {
            FramesRendered++;
            FrameWidth = width;
            FrameHeight = height;
        }
    }

    public interface ISurfaceHolder
    {
        Surface? Surface { get; }
        void AddCallback(ISurfaceHolderCallback callback);
        void RemoveCallback(ISurfaceHolderCallback callback);
        Canvas? LockCanvas();
        void UnlockCanvasAndPost(Canvas canvas);
        void SetFixedSize(int width, int height);
    }

    public interface ISurfaceHolderCallback
    {
        void SurfaceCreated(ISurfaceHolder holder);
        void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height);
        void SurfaceDestroyed(ISurfaceHolder holder);
    }

    public enum Format { Rgba8888 = 1, Opaque = -1 }

    public class SurfaceView : View
    {
        private readonly SurfaceHolder _holder;

        public SurfaceView(Context? context) : base(context) => _holder = new SurfaceHolder(this);

        public ISurfaceHolder Holder => _holder;

        // The surface exists once the view is attached to the window; the callbacks hear of it then.
        public void OnAttachedToWindow() => _holder.Create();

        public void OnDetachedFromWindow() => _holder.Destroy();

        private sealed class SurfaceHolder : Java.Lang.Object, ISurfaceHolder
        {
            private readonly SurfaceView _view;
            private readonly List<ISurfaceHolderCallback> _callbacks = new();

            public SurfaceHolder(SurfaceView view) => _view = view;

            public Surface? Surface { get; private set; }

            public void AddCallback(ISurfaceHolderCallback callback)
            {
                _callbacks.Add(callback);
                // Android's AddCallback only stores the callback; here, a callback added while the
                // surface exists hears SurfaceCreated at once, but not SurfaceChanged.
                if (Surface != null)
                    callback.SurfaceCreated(this);
            }

            public void RemoveCallback(ISurfaceHolderCallback callback) => _callbacks.Remove(callback);

            public void Create()
            {
                if (Surface != null)
                    return;
                Surface = new Surface();
                foreach (var callback in _callbacks.ToArray())
                {
                    callback.SurfaceCreated(this);
                    callback.SurfaceChanged(this, Format.Rgba8888, _view.Width, _view.Height);
                }
            }

            public void Destroy()
            {
                if (Surface == null)
                    return;
                foreach (var callback in _callbacks.ToArray())
                    callback.SurfaceDestroyed(this);
                Surface.Release();
                Surface = null;
            }

            public Canvas? LockCanvas() => Surface is { IsValid: true } surface ? new Canvas(surface) : null;

            public void UnlockCanvasAndPost(Canvas canvas) => canvas.Post();

            // The buffer size a producer renders at; the view scales it to its own size.
            public void SetFixedSize(int width, int height) { }
        }
    }

    public abstract class OrientationEventListener : Java.Lang.Object
    {
        public const int OrientationUnknown = -1;
        private static readonly List<OrientationEventListener> Enabled = new();

        protected OrientationEventListener(Context context) { }

        public abstract void OnOrientationChanged(int orientation);
        private static int _current;
        /// <summary>
        /// Always true here; on Android this is false on a device without a suitable sensor.
        /// </summary>
        public bool CanDetectOrientation() => true;
        public void Disable() { lock (Enabled) Enabled.Remove(this); }

        // Once enabled, the listener hears the sensor's reading of the way the device is held (off the UI thread).
        public void Enable()
        {
            lock (Enabled)
                if (!Enabled.Contains(this))
                {
                    Enabled.Add(this);
                    ThreadPool.QueueUserWorkItem(_ => OnOrientationChanged(_current));
                }
        }

        // The device's sensor: tells every enabled listener the new angle in degrees.
        public static void Report(int orientation)
        {
            OrientationEventListener[] listeners;
            _current = orientation;
            lock (Enabled) listeners = Enabled.ToArray();
            foreach (var listener in listeners)
                listener.OnOrientationChanged(orientation);
        }

        /// <summary>
        /// Disposing also disables the listener in this stub; on Android, disposing the managed
        /// object does not unregister it from the sensor.
        /// </summary>
        protected override void Dispose(bool disposing) => Disable();
    }
}
