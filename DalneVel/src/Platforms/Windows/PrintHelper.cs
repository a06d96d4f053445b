/*
 * Asks the Windows shell to print a file through its associated application's Print verb.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Storage;
using Microsoft.UI.Xaml;

namespace DalneVel.Platforms.Windows
{
    public static class PrintHelper
    {
        public static async Task LaunchPrintDialogAsync(string imagePath)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = imagePath,
                Verb = "Print",
                UseShellExecute = true
            });

            // Completes immediately; the launched process is not awaited.
            await Task.CompletedTask;
        }
    }
}
