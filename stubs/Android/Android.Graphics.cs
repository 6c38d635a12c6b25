// Stand-in for Android: the Android.Graphics types that src/ calls. Canvas and Paint draw nothing; BitmapFactory reads
// a JPEG's size from its SOF marker and decodes no pixels.
namespace Android.Graphics
{
    public readonly struct Color
    {
        private readonly int _argb;
        public Color(int argb) => _argb = argb;
        public Color(byte r, byte g, byte b, byte a) => _argb = (a << 24) | (r << 16) | (g << 8) | b;

        public static Color Transparent => new Color(0);
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public byte A => (byte)(_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;
        public int ToArgb() => _argb;

        public static Color Argb(int alpha, int red, int green, int blue) => new Color((byte)red, (byte)green, (byte)blue, (byte)alpha);
        public static Color Rgb(int red, int green, int blue) => Argb(255, red, green, blue);
        // #RRGGBB or #AARRGGBB
        public static Color ParseColor(string colorString) =>
            new Color(unchecked((int)(Convert.ToUInt32(colorString.TrimStart('#'), 16) | (colorString.Length == 7 ? 0xFF000000 : 0))));
        public static implicit operator int(Color color) => color._argb;
        public override string ToString() => $"#{(uint)_argb:X8}";
    }

    public enum PixelFormat { Opaque = -1, Translucent = -3, Transparent = -2, Rgba8888 = 1, Rgb565 = 4 }

    public sealed class Bitmap : Java.Lang.Object
    {
        internal Bitmap(int width, int height, Config config)
        {
            Width = width;
            Height = height;
            _config = config;
        }

        private readonly Config _config;
        public int Width { get; }
        public int Height { get; }
        public bool IsRecycled { get; private set; }
        public void Recycle() => IsRecycled = true;
        public Config? GetConfig() => _config;
        public Bitmap Copy(Config config, bool isMutable) => new Bitmap(Width, Height, config);
        /// <summary>
        /// Disposing marks the bitmap recycled here; on Android, disposing the managed object only
        /// releases its reference to the Java bitmap and does not call Recycle.
        /// </summary>
        protected override void Dispose(bool disposing) => IsRecycled = true;

        public sealed class Config : Java.Lang.Object
        {
            private readonly string _name;
            private Config(string name) => _name = name;
            public static readonly Config Argb8888 = new("ARGB_8888");
            public static readonly Config Rgb565 = new("RGB_565");
            public override string ToString() => _name;
        }
    }

    public static class BitmapFactory
    {
        public sealed class Options : Java.Lang.Object
        {
            public Bitmap.Config? InPreferredConfig { get; set; }
            public bool InMutable { get; set; }
            public bool InScaled { get; set; } = true;
        }

        // Returns a bitmap of the JPEG's size, or null when the bytes are not a JPEG with a frame header.
        public static Bitmap? DecodeByteArray(byte[] data, int offset, int length, Options? opts = null)
        {
            int end = offset + length;
            if (length < 4 || data[offset] != 0xFF || data[offset + 1] != 0xD8)
                return null;
            int i = offset + 2;
            while (i + 4 <= end)
            {
                if (data[i] != 0xFF) return null;
                byte marker = data[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                int segmentLength = (data[i + 2] << 8) | data[i + 3];
                bool isFrameHeader = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (isFrameHeader && i + 9 <= end)
                {
                    int height = (data[i + 5] << 8) | data[i + 6];
                    int width = (data[i + 7] << 8) | data[i + 8];
                    return width > 0 && height > 0 ? new Bitmap(width, height, opts?.InPreferredConfig ?? Bitmap.Config.Argb8888) : null;
                }
                if (marker == 0xD9 || marker == 0xDA) return null;
                i += 2 + segmentLength;
            }
            return null;
        }
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public sealed class Typeface : Java.Lang.Object
    {
        private Typeface(string name, TypefaceStyle style)
        {
            Name = name;
            Style = style;
        }
        public string Name { get; }
        public TypefaceStyle Style { get; }
        public static Typeface Default { get; } = new("sans-serif", TypefaceStyle.Normal);
        public static Typeface DefaultBold { get; } = new("sans-serif", TypefaceStyle.Bold);
        /// <summary>
        /// The asset is never opened and any path succeeds, becoming the typeface's name; Android
        /// reads the font file from the app's assets.
        /// </summary>
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager? mgr, string path) => new(path, TypefaceStyle.Normal);
        public static Typeface Create(Typeface? family, TypefaceStyle style) => new(family?.Name ?? Default.Name, style);
    }

    [Flags]
    public enum PaintFlags { AntiAlias = 1 }

    public class Paint : Java.Lang.Object
    {
        public Paint() { }
        /// <summary>
        /// The flags are dropped here, while Android's Paint applies them, so AntiAlias changes
        /// nothing in this stub.
        /// </summary>
        public Paint(PaintFlags flags) { }
        public Color Color { get; set; }
        public float StrokeWidth { get; set; }
        public Cap? StrokeCap { get; set; }
        public float TextSize { get; set; } = 12f;
        public Align? TextAlign { get; set; }
        /// <summary>
        /// The style is ignored and Paint keeps no style here; on Android it chooses between
        /// filling and outlining shapes.
        /// </summary>
        public void SetStyle(Style style) { }
        /// <summary>
        /// The typeface is handed back but not kept, so MeasureText and GetFontMetrics never depend
        /// on it; Android's Paint stores it and measures with it.
        /// </summary>
        public Typeface? SetTypeface(Typeface? typeface) => typeface;
        // No font engine here: text is measured at an average glyph width of half the text size.
        public float MeasureText(string text) => text.Length * TextSize * 0.5f;
        /// <summary>
        /// Ascent and descent are fixed fractions of TextSize, not a font's own metrics as on
        /// Android: a TextSize of 20 gives an ascent of -18 and a descent of 5.
        /// </summary>
        public FontMetrics GetFontMetrics() => new FontMetrics { Ascent = -TextSize * 0.9f, Descent = TextSize * 0.25f };

        public sealed class FontMetrics : Java.Lang.Object
        {
            public float Ascent;
            public float Descent;
        }

        public sealed class Style : Java.Lang.Object
        {
            private Style() { }
            public static readonly Style Fill = new();
            public static readonly Style Stroke = new();
        }

        public sealed class Cap : Java.Lang.Object
        {
            private Cap() { }
            public static readonly Cap Butt = new();
            public static readonly Cap Round = new();
            public static readonly Cap Square = new();
        }

        public sealed class Align : Java.Lang.Object
        {
            private Align() { }
            public static readonly Align Left = new();
            public static readonly Align Center = new();
            public static readonly Align Right = new();
        }
    }

    // Only passed as null (the whole bitmap) here.
    public sealed class Rect : Java.Lang.Object
    {
    }

    public sealed class RectF : Java.Lang.Object
    {
        public float Left, Top, Right, Bottom;
        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
        public float CenterX() => (Left + Right) / 2f;
        public float CenterY() => (Top + Bottom) / 2f;
    }

    // Counts the draw calls made on it; a canvas locked from a surface posts its last bitmap's size to that surface.
    public sealed class Canvas : Java.Lang.Object
    {
        private readonly Android.Views.Surface? _surface;
        private Bitmap? _lastBitmap;

        public Canvas() { }
        internal Canvas(Android.Views.Surface surface) => _surface = surface;

        public int DrawCalls { get; private set; }

        public void DrawColor(Color color) => DrawCalls++;
        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint) => DrawCalls++;
        public void DrawRect(RectF rect, Paint paint) => DrawCalls++;
        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint) => DrawCalls++;
        public void DrawText(string text, float x, float y, Paint paint) => DrawCalls++;

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint? paint)
        {
            DrawCalls++;
            _lastBitmap = bitmap;
        }

        // Draws the bitmap (src null: all of it) scaled into dst.
        public void DrawBitmap(Bitmap bitmap, Rect? src, RectF dst, Paint? paint)
        {
            DrawCalls++;
            _lastBitmap = bitmap;
        }

        internal void Post()
        {
            if (_lastBitmap != null)
                _surface?.OnFrameRendered(_lastBitmap.Width, _lastBitmap.Height);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public int? Tint { get; private set; }
        public void SetTint(int tintColor) => Tint = tintColor;
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) => Color = color;
        public Color Color { get; }
    }

    public class GradientDrawable : Drawable
    {
        public int Color { get; private set; }
        public float CornerRadius { get; private set; }
        public void SetColor(int argb) => Color = argb;
        public void SetCornerRadius(float radius) => CornerRadius = radius;
    }
}
