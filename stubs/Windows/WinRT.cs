// Stand-in for the WinRT projection and the Windows SDK stream and PDF APIs the app calls (Linux build only).
// The PDF renderer is a renderer stand-in: it counts the document's page objects and renders blank pages.
using Windows.Storage.Streams;

namespace WinRT
{
    public static class ComWrappersSupport
    {
        /// <summary>
        /// An empty body in this stub, whereas CsWinRT's call sets up the COM wrappers for WinRT
        /// objects.
        /// </summary>
        public static void InitializeComWrappers() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source);
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { uint Capacity { get; } uint Length { get; set; } }

    internal sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;
        public Buffer(byte[] bytes) { Bytes = bytes; Length = (uint)bytes.Length; }
        public uint Capacity => (uint)Bytes.Length;
        public uint Length { get; set; }
    }

    public enum InputStreamOptions { None = 0, Partial = 1, ReadAhead = 2 }

    public interface IRandomAccessStream : IDisposable { ulong Size { get; } }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Data = new();
        public ulong Size => (ulong)Data.Length;
        public void Seek(ulong position) => Data.Position = (long)position;

        public Task<uint> WriteAsync(IBuffer buffer)
        {
            Data.Write(((Buffer)buffer).Bytes, 0, (int)buffer.Length);
            return Task.FromResult(buffer.Length);
        }

        public Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            buffer.Length = (uint)Data.Read(((Buffer)buffer).Bytes, 0, (int)Math.Min(count, buffer.Capacity));
            return Task.FromResult(buffer);
        }

        public void Dispose() => Data.Dispose();
    }
}

namespace Windows.Graphics.Imaging
{
    public static class BitmapEncoder
    {
        public static Guid PngEncoderId { get; } = new("1b7cfaf4-713f-473c-bbcd-6137425faeaf");
    }
}

namespace Windows.Data.Pdf
{
    using global::System.Text.RegularExpressions;

    public class PdfPageRenderOptions { public Guid BitmapEncoderId { get; set; } }

    public sealed class PdfPage : IDisposable
    {
        /// <summary>
        /// This stub always writes a blank white 794 by 1123 PNG and ignores the page and the
        /// options, whereas Windows renders the page's content.
        /// </summary>
        public Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            // A blank A4 page at 96 dpi, as PNG.
            using var bitmap = new global::System.Drawing.Bitmap(794, 1123);
            using (var g = global::System.Drawing.Graphics.FromImage(bitmap)) g.Clear(global::System.Drawing.Color.White);
            bitmap.Save(((InMemoryRandomAccessStream)outputStream).Data, global::System.Drawing.Imaging.ImageFormat.Png);
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }

    public sealed class PdfDocument
    {
        public uint PageCount { get; private init; }

        public PdfPage GetPage(uint pageIndex) => pageIndex < PageCount ? new PdfPage() : throw new ArgumentOutOfRangeException(nameof(pageIndex));

        /// <summary>
        /// Counts /Type /Page matches instead of parsing the PDF, and accepts only this stub's
        /// in-memory stream, whereas Windows accepts any random-access stream.
        /// </summary>
        public static Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream)
        {
            var text = global::System.Text.Encoding.Latin1.GetString(((InMemoryRandomAccessStream)inputStream).Data.ToArray());
            if (!text.StartsWith("%PDF-")) throw new InvalidDataException("Not a PDF document");
            return Task.FromResult(new PdfDocument { PageCount = (uint)Regex.Matches(text, @"/Type\s*/Page(?![a-zA-Z])").Count });
        }
    }
}
