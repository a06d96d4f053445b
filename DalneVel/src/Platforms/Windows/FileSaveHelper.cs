using Microsoft.UI.Xaml;
using System.ComponentModel;
using System.Diagnostics;
using WinRT.Interop;
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using System;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using System.IO;
using System.Threading.Tasks;

namespace DalneVel.Platforms.Windows
{
    public static class FileSaveHelper
    {
        public static async Task<string> ShowSaveFileDialogAsync(Microsoft.Maui.Controls.Window mauiWindow, string fileType)
        {
            // Wait until the handler is attached before obtaining the native window handle.
            while (mauiWindow.Handler == null)
            {
                // Polls every 50 ms with no timeout, so this never returns if the window never
                // gets a handler.
                await Task.Delay(50);
            }
            if (mauiWindow.Handler.PlatformView is not Microsoft.UI.Xaml.Window nativeWindow)
                return null; // Return null if the native window is unavailable

            var hwnd = WindowNative.GetWindowHandle(nativeWindow);
            
            // A WinUI 3 desktop app has no CoreWindow, so the picker must be tied to the owner
            // HWND before it is shown or it fails.
            var savePicker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            WinRT.Interop.InitializeWithWindow.Initialize(savePicker, hwnd);

            // fileType is used both as the extension and the type label; "pdf" gives ".pdf" and
            // "pdf File".
            string extension = "." + fileType;
            savePicker.FileTypeChoices.Add(fileType + " File", new System.Collections.Generic.List<string> { extension });

            // Wait for the file picker dialog to complete.
            StorageFile file = await savePicker.PickSaveFileAsync();

            // Return the file path, or null if canceled.
            return file?.Path;
        }

        public static void ShowPrintDialog(byte[] pdfBytes, string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "Report";
            }

            // Shell print and open pick the handler from the extension, so the name must end in
            // .pdf.
            if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".pdf";
            }

            // A fixed name in the temp folder is overwritten by each call with the same fileName.
            string tempPdfPath = Path.Combine(Path.GetTempPath(), fileName);
            System.IO.File.WriteAllBytes(tempPdfPath, pdfBytes);

            var psi = new ProcessStartInfo
            {
                FileName = tempPdfPath,
                UseShellExecute = true,
                Verb = "print"
            };

            try
            {
                Process.Start(psi);
            }
            catch (Win32Exception)
            {
                psi.Verb = "open";
                Process.Start(psi);
            }
        }
    }
}
