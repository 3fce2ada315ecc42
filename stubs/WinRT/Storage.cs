// Stand-in for Windows.Storage and Windows.Storage.Streams (see Foundation.cs).
using Windows.Foundation;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        public string Path { get; }
        StorageFile(string path) { Path = path; }

        public static AsyncOp<StorageFile> GetFileFromPathAsync(string path) => new(Task.Run(() =>
        {
            // Relative paths resolve against the current directory here, while WinRT rejects a
            // relative path.
            var full = System.IO.Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("file not found", full);
            return new StorageFile(full);
        }));
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// The WinRT IBuffer exposes Capacity and Length, not the whole byte array as Data does here.
    /// </summary>
    public interface IBuffer
    {
        byte[] Data { get; }
    }

    internal sealed class ArrayBuffer : IBuffer
    {
        public ArrayBuffer(byte[] d) { Data = d; }
        public byte[] Data { get; }
    }

    public interface IRandomAccessStream : IDisposable
    {
        Stream Inner { get; }
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        public Stream Inner { get; } = new MemoryStream();
        public AsyncOp<uint> WriteAsync(IBuffer b) => new(Task.Run(() => { Inner.Write(b.Data, 0, b.Data.Length); return (uint)b.Data.Length; }));
        public void Seek(ulong pos) => Inner.Position = (long)pos;
        public void Dispose() => Inner.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>A .NET stream over the WinRT stream, reading from its current position.</summary>
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IRandomAccessStream s) => s.Inner;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static global::Windows.Storage.Streams.IBuffer AsBuffer(this byte[] b) => new global::Windows.Storage.Streams.ArrayBuffer(b);
    }
}
