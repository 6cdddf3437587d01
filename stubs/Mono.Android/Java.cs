// Stand-in for Mono.Android's Java.* bindings: the Java classes the app calls (files, exceptions, export attributes).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Java.Lang
{
    public class Throwable : System.Exception
    {
        public Throwable(string message) : base(message) { }
    }

    public class RuntimeException : Throwable
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public sealed class Class : Object
    {
        Class(Type type) { CanonicalName = type.FullName; }
        public string CanonicalName { get; }
        public static Class FromType(Type type) => new Class(type);
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname) { Path = pathname; }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
    }

    public class IOException : Java.Lang.Throwable
    {
        public IOException(string message) : base(message) { }
    }

    public class FileInputStream : Java.Lang.Object
    {
        readonly FileStream stream;
        public FileInputStream(string name) { stream = System.IO.File.OpenRead(name); }

        /// <summary>As Java's read: the count of bytes read, -1 at the end of the file.</summary>
        public async Task<int> ReadAsync(byte[] buffer)
        {
            int n = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            return n == 0 && buffer.Length > 0 ? -1 : n;
        }

        public void Close() => stream.Dispose();

        protected override void Dispose(bool disposing) => stream.Dispose();
    }

    public abstract class OutputStream : Java.Lang.Object
    {
        public abstract void Write(byte[] buffer, int offset, int count);
        public virtual Task WriteAsync(byte[] buffer, int offset, int count)
        {
            Write(buffer, offset, count);
            return Task.CompletedTask;
        }
        public virtual void Close() { }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Java.Util
{
    /// <summary>Holds the namespace that MainActivity imports; no member of it is called.</summary>
    public sealed class Locale : Java.Lang.Object
    {
    }
}

namespace Java.Security
{
    public interface IKey { }
}

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec { }

    public interface IKeySpec { }
}
