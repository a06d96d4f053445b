/*
 * Renders a MAUI content view's native Windows element to pixels and encodes them as a PNG in the
 * temp folder, returning that file's path. The view must already have a handler whose platform
 * view is a FrameworkElement, or the method throws. The PNG file is left in place for the caller.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;

namespace DalneVel.Platforms.Windows
{
    // Ensure we alias the MAUI ContentView to MauiContentView
    using MauiContentView = Microsoft.Maui.Controls.ContentView;

    public static class ScreenshotHelper
    {
        public static async Task<string> CaptureElementAsync(MauiContentView contentView)
        {
            // Obtain the native element from the MAUI handler.
            var handler = contentView.Handler;
            if (handler == null)
                throw new InvalidOperationException("Handler is not initialized.");

            if (handler.PlatformView is not FrameworkElement nativeElement)
                throw new InvalidOperationException("Could not get native FrameworkElement.");

            // Render the element to a RenderTargetBitmap
            var renderTargetBitmap = new RenderTargetBitmap();
            // RenderTargetBitmap yields premultiplied BGRA8 bytes, four per pixel, sized by
            // PixelWidth and PixelHeight.
            await renderTargetBitmap.RenderAsync(nativeElement);
            var pixelBuffer = await renderTargetBitmap.GetPixelsAsync();
            byte[] pixels = pixelBuffer.ToArray();

            // Create a temporary PNG file.
            string tempFolder = Path.GetTempPath();
            // A new GUID on each call keeps repeated captures from overwriting each other's files.
            string tempFilePath = Path.Combine(tempFolder, $"PrintContent_{Guid.NewGuid()}.png");

            using (var stream = new FileStream(tempFilePath, FileMode.Create))
            {
                var randomAccessStream = stream.AsRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, randomAccessStream);
                // Format, alpha mode and size must match what RenderTargetBitmap produced, or the
                // encoded image is garbled; 96 DPI is the standard resolution.
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                                     (uint)renderTargetBitmap.PixelWidth, (uint)renderTargetBitmap.PixelHeight,
                                     96, 96, pixels);
                await encoder.FlushAsync();
            }

            return tempFilePath;
        }
    }
}
