// Stand-in for the WinUI/WinRT imaging used to capture an element (RenderTargetBitmap, BitmapEncoder,
// IBuffer, IRandomAccessStream and their .NET interop extensions). Plain stand-in for a renderer: the
// element is "rendered" blank (transparent) at its size, and the encoder writes a real PNG.
using System.IO.Compression;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public interface IRandomAccessStream : IDisposable
    {
    }

    sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }
    }

    sealed class StreamAdapter : IRandomAccessStream
    {
        public StreamAdapter(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }

        public void Dispose() => Stream.Dispose();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Only buffers made by this stub can be read here, unlike the library's ToArray, which
        /// copies any IBuffer.
        /// </summary>
        public static byte[] ToArray(this IBuffer source) => ((ByteBuffer)source).Bytes.ToArray();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new StreamAdapter(stream);
    }
}

namespace Microsoft.UI.Xaml.Media.Imaging
{
    public sealed class RenderTargetBitmap
    {
        public int PixelWidth { get; private set; }

        public int PixelHeight { get; private set; }

        public Task RenderAsync(UIElement element)
        {
            var framework = element as FrameworkElement;
            PixelWidth = Math.Max(1, (int)Math.Ceiling(framework?.ActualWidth ?? 0));
            PixelHeight = Math.Max(1, (int)Math.Ceiling(framework?.ActualHeight ?? 0));
            return Task.CompletedTask;
        }

        /// <summary>BGRA8 premultiplied pixels, row by row; nothing is drawn, so all are transparent.</summary>
        public Task<IBuffer> GetPixelsAsync() => Task.FromResult<IBuffer>(new ByteBuffer(new byte[PixelWidth * PixelHeight * 4]));
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Bgra8 = 87
    }

    public enum BitmapAlphaMode
    {
        Premultiplied = 0
    }

    /// <summary>Writes the pixels it is given as a PNG (8-bit RGBA) to the stream.</summary>
    public sealed class BitmapEncoder
    {
        public static Guid PngEncoderId { get; } = new("6b7e638f-850a-4c9a-8d66-a0f7ab55d3a1");

        readonly Stream _stream;
        byte[] _rgba;
        uint _width;
        uint _height;

        BitmapEncoder(Stream stream)
        {
            _stream = stream;
        }

        public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream)
        {
            // Any encoder id other than PNG throws in this stub, while the platform encoder also
            // offers others such as JPEG and BMP.
            if (encoderId != PngEncoderId)
                throw new NotSupportedException("Only the PNG encoder is available.");
            return Task.FromResult(new BitmapEncoder(((StreamAdapter)stream).Stream));
        }

        /// <summary>Takes premultiplied BGRA8 pixels, kept as straight RGBA for the PNG.</summary>
        public void SetPixelData(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, uint width, uint height, double dpiX, double dpiY, byte[] pixels)
        {
            // Format, alpha mode and DPI arguments are ignored in this stub, and pixels are always
            // read as premultiplied BGRA8, unlike the platform encoder, which honours them.
            _width = width;
            _height = height;
            _rgba = new byte[width * height * 4];
            for (var i = 0; i + 3 < _rgba.Length && i + 3 < pixels.Length; i += 4)
            {
                var a = pixels[i + 3];
                byte Straight(byte c) => a is 0 or 255 ? c : (byte)Math.Min(255, c * 255 / a);
                (_rgba[i], _rgba[i + 1], _rgba[i + 2], _rgba[i + 3]) = (Straight(pixels[i + 2]), Straight(pixels[i + 1]), Straight(pixels[i]), a);
            }
        }

        public Task FlushAsync()
        {
            _stream.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            WriteBigEndian(header, 0, _width);
            WriteBigEndian(header, 4, _height);
            header[8] = 8; // bit depth
            header[9] = 6; // RGBA
            WriteChunk("IHDR", header);

            var rows = new MemoryStream();
            using (var zlib = new ZLibStream(rows, CompressionLevel.Optimal, leaveOpen: true))
            {
                var stride = (int)_width * 4;
                for (var y = 0; y < _height; y++)
                {
                    zlib.WriteByte(0); // no filter
                    zlib.Write(_rgba, y * stride, stride);
                }
            }
            WriteChunk("IDAT", rows.ToArray());
            WriteChunk("IEND", Array.Empty<byte>());
            _stream.Flush();
            return Task.CompletedTask;
        }

        void WriteChunk(string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, (uint)data.Length);
            _stream.Write(length);
            var typeAndData = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            _stream.Write(typeAndData);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, Crc32(typeAndData));
            _stream.Write(crc);
        }

        static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        static uint Crc32(byte[] bytes)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
