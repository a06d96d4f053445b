#if WINDOWS
using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DalneVel.Platforms.Windows
{
    public static class CsvFileSaveHelper
    {
        public static async Task<string?> ShowEventFaultCsvSaveDialogAsync(Microsoft.Maui.Controls.Window mauiWindow)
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

            var savePicker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };

            InitializeWithWindow.Initialize(savePicker, hwnd);

            savePicker.FileTypeChoices.Add("Event/Fault", new List<string> { ".csv" });

            var file = await savePicker.PickSaveFileAsync();

            return file?.Path;
        }
    }
}
#endif
