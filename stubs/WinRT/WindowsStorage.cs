// Stands in for WinRT's Windows.Storage (StorageFile, FileAccessMode) and Windows.Storage.Streams (IRandomAccessStream, InMemoryRandomAccessStream, DataReader) as far as PdfPrinter uses them, over .NET streams.
namespace Windows.Storage
{
    public enum FileAccessMode { Read, ReadWrite }

    public sealed class StorageFile
    {
        private readonly string path;
        private StorageFile(string path) => this.path = path;
        /// <summary>
        /// A relative path resolves against the current directory here, whereas WinRT rejects any
        /// path that is not absolute with ArgumentException.
        /// </summary>
        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile(path)) : Task.FromException<StorageFile>(new FileNotFoundException(null, path));
        public Task<Streams.IRandomAccessStream> OpenAsync(FileAccessMode mode) => Task.FromResult<Streams.IRandomAccessStream>(new Streams.RandomAccessStream(
            new FileStream(path, FileMode.Open, mode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read)));
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { Stream AsStream(); }
    public interface IRandomAccessStream : IInputStream { ulong Size { get; } IInputStream GetInputStreamAt(ulong position); }

    public class RandomAccessStream(Stream stream, bool owner = true) : IRandomAccessStream
    {
        /// <summary>
        /// WinRT's IRandomAccessStream.Size can also be set; this stub only reads the length.
        /// </summary>
        public ulong Size => (ulong)stream.Length;
        public Stream AsStream() => stream;
        public IInputStream GetInputStreamAt(ulong position) { stream.Position = (long)position; return new RandomAccessStream(stream, false); }
        public void Dispose() { if (owner) stream.Dispose(); }
    }

    public sealed class InMemoryRandomAccessStream() : RandomAccessStream(new MemoryStream());

    public sealed class DataReader(IInputStream input) : IDisposable
    {
        private byte[] loaded = [];
        private int read;
        public async Task<uint> LoadAsync(uint count)
        {
            var buffer = new byte[count];
            int length = await input.AsStream().ReadAtLeastAsync(buffer, buffer.Length, false);
            loaded = [.. loaded.AsSpan(read), .. buffer.AsSpan(0, length)]; read = 0;
            return (uint)length;
        }
        public void ReadBytes(byte[] value)
        {
            if (value.Length > loaded.Length - read) throw new InvalidOperationException("Not enough data loaded.");
            Array.Copy(loaded, read, value, 0, value.Length); read += value.Length;
        }
        public void Dispose() => input.Dispose();
    }
}
