#if WINDOWS
using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DalneVel.Platforms.Windows
{
    public static class FileOpenHelper
    {
        public static async Task<string?> ShowOpenFileDialogAsync(Microsoft.Maui.Controls.Window mauiWindow, string fileType)
        {
            await Task.Delay(50);

            while (mauiWindow.Handler == null)
            {
                await Task.Delay(50);
            }

            var nativeWindow = mauiWindow.Handler.PlatformView as Microsoft.UI.Xaml.Window;
            if (nativeWindow == null)
                return null;

            IntPtr hwnd = WindowNative.GetWindowHandle(nativeWindow);

            var openPicker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                ViewMode = PickerViewMode.List
            };

            InitializeWithWindow.Initialize(openPicker, hwnd);

            string extension = "." + fileType; 
            openPicker.FileTypeFilter.Add(extension);

            var file = await openPicker.PickSingleFileAsync();

            return file?.Path;
        }
    }
}
#endif
