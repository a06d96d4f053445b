using Windows.Storage.Pickers;
using WinRT.Interop;
using WinRT;
using Microsoft.Maui.Storage;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace DalneVel.Library.Service.FileServices;

public class FileSavePickerService : IFileSavePickerService
{
    public async Task<string?> PickSaveFileAsync(string modelExtension)
    {
        // This method needs to be implemented according to this app's
        // UI framework because MAUI OpenFileAsync() throws an exception that cannot be caught
#if WINDOWS
            try
            {
                // Get the window handle for WinUI 3
                var window = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.Maui.MauiWinUIWindow;
                if (window == null)
                {
                    return null;
                }

                var hWnd = window.WindowHandle;
                if (hWnd == IntPtr.Zero)
                {
                    return null;
                }

                var savePicker = new FileSavePicker();
                InitializeWithWindow.Initialize(savePicker, hWnd);

                savePicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;

                savePicker.SuggestedFileName = "Settings_" + $"{modelExtension}";

                string extension = "." + $"{modelExtension}";
                savePicker.FileTypeChoices.Add($"*.{modelExtension}", [extension]);

                var file = await savePicker.PickSaveFileAsync();

                if (file == null)
                {
                    return null;
                }

                string filePath = file.Path;
                if (!filePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    filePath += extension;
                }
                return filePath;
            }
            catch (Exception)
            {
                return null;
            }
#else
        return null;
#endif
    }


    public async Task<string?> PickOpenFileAsync(string modelExtension)
    {
        // This method needs to be implemented according to this app's
        // UI framework because MAUI OpenFileAsync() throws an exception that cannot be caught
#if WINDOWS
            try
            {
                var window = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.Maui.MauiWinUIWindow;
                if (window == null)
                {
                    return null;
                }
                var hWnd = window.WindowHandle;
                if (hWnd == IntPtr.Zero)
                {
                    return null;
                }
                var openPicker = new FileOpenPicker();
                InitializeWithWindow.Initialize(openPicker, hWnd);
                openPicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                openPicker.FileTypeFilter.Add("." + modelExtension);
                var file = await openPicker.PickSingleFileAsync();
                return file?.Path;
            }
            catch (Exception)
            {
                return null;
            }
#else
        return null;
#endif
    }
}
