// Stand-in for Android: the Java.* binding types that src/ calls. There is no Java VM here; these are plain .NET objects.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Class Class => new Class(GetType());
        /// <summary>
        /// Always IntPtr.Zero in this stub, unlike Xamarin.Android, where a live object's handle is
        /// its JNI reference.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string? message) : base(message) { }
    }

    public class IllegalStateException : Throwable
    {
        public IllegalStateException() { }
        public IllegalStateException(string? message) : base(message) { }
    }

    public class IllegalArgumentException : Throwable
    {
        public IllegalArgumentException() { }
        public IllegalArgumentException(string? message) : base(message) { }
    }

    public interface IRunnable { void Run(); }

    public class Runnable : Object, IRunnable
    {
        private readonly Action _action;
        public Runnable(Action action) => _action = action;
        public void Run() => _action();
    }

    public sealed class Class
    {
        private readonly Type _type;
        internal Class(Type type) => _type = type;
        public static Class FromType(Type type) => new Class(type);
        // No Java fields exist here: the lookup fails as it does on a class without the field.
        public Reflect.Field GetDeclaredField(string name) => throw new NoSuchFieldException(name);
    }

    public class NoSuchFieldException : Throwable
    {
        public NoSuchFieldException(string? message) : base(message) { }
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Field
    {
        public bool Accessible { get; set; }
        public int GetInt(Java.Lang.Object? obj) => 0;
        public Java.Lang.Object? Get(Java.Lang.Object? obj) => null;
        public void Set(Java.Lang.Object? obj, object? value) { }
    }
}

namespace Java.Nio
{
    public sealed class ByteBuffer : Java.Lang.Object
    {
        private readonly byte[] _data;
        private int _position;
        private ByteBuffer(byte[] data) => _data = data;
        public static ByteBuffer Wrap(byte[] array) => new ByteBuffer(array);
        public int Capacity() => _data.Length;
        public ByteBuffer Clear() { _position = 0; return this; }
        public ByteBuffer Put(byte[] src)
        {
            // Overflow throws InvalidOperationException in this stub, unlike the Java binding,
            // which throws Java.Nio.BufferOverflowException.
            if (src.Length > _data.Length - _position) throw new InvalidOperationException("BufferOverflowException");
            System.Buffer.BlockCopy(src, 0, _data, _position, src.Length);
            _position += src.Length;
            return this;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}
