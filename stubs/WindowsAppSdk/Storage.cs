// Stand-in for the WinRT file pickers (Windows.Storage.Pickers), StorageFile and the WinRT window
// interop (WinRT.Interop). Plain stand-in: the dialog is a question on the text screen's console; an
// empty answer takes the suggestion (Documents folder, suggested name, first file type), end of input
// cancels.
using WindowsAppSdk.Host;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>The file a dialog's answer names: empty takes the suggestion, a bare name is in the dialog's folder, null cancels.</summary>
        internal static StorageFile FromAnswer(string answer, string folder, string suggestion)
        {
            answer = answer?.Trim();
            if (answer is { Length: 0 })
                answer = suggestion;
            if (string.IsNullOrEmpty(answer))
                return null;
            if (answer.StartsWith("~/"))
                answer = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), answer[2..]);
            return new StorageFile(System.IO.Path.GetFullPath(answer, folder));
        }
    }
}

namespace Windows.Storage.Pickers
{
    public enum PickerLocationId
    {
        DocumentsLibrary
    }

    public enum PickerViewMode
    {
        List,
        Thumbnail
    }

    /// <summary>What both pickers share: the owner window and the suggested folder.</summary>
    public abstract class PickerBase
    {
        internal IntPtr Owner { get; set; }

        public PickerLocationId SuggestedStartLocation { get; set; }

        /// <summary>The suggested folder: the user's Documents folder, made if missing.</summary>
        internal string StartFolder()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(folder) || folder == Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A desktop app's picker needs its owner window, as on Windows.</summary>
        internal string OwnerTitle()
        {
            var owner = Microsoft.UI.Xaml.Window.FromHandle(Owner)
                ?? throw new System.Runtime.InteropServices.COMException("Invalid window handle.", unchecked((int)0x80070578));
            return owner.Title;
        }
    }

    public sealed class FileSavePicker : PickerBase
    {
        public string SuggestedFileName { get; set; } = "";

        public IDictionary<string, IList<string>> FileTypeChoices { get; } = new Dictionary<string, IList<string>>();

        public async Task<StorageFile> PickSaveFileAsync()
        {
            var title = OwnerTitle();
            var extension = FileTypeChoices.Values.SelectMany(e => e).FirstOrDefault() ?? "";
            var name = string.IsNullOrEmpty(SuggestedFileName) ? "Untitled" : SuggestedFileName;
            if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                name += extension;
            var suggestion = Path.Combine(StartFolder(), name);
            var types = string.Join(", ", FileTypeChoices.Select(c => $"{c.Key} ({string.Join(" ", c.Value)})"));
            var answer = await TextScreen.Current.AskAsync($"{title} - Save As [{types}] - path (empty: {suggestion}):");
            return StorageFile.FromAnswer(answer, Path.GetDirectoryName(suggestion), suggestion);
        }
    }

    public sealed class FileOpenPicker : PickerBase
    {
        public PickerViewMode ViewMode { get; set; }

        public IList<string> FileTypeFilter { get; } = new List<string>();

        public async Task<StorageFile> PickSingleFileAsync()
        {
            var title = OwnerTitle();
            var folder = StartFolder();
            var answer = await TextScreen.Current.AskAsync($"{title} - Open [{string.Join(" ", FileTypeFilter)}] - path (in {folder}; empty: cancel):");
            return StorageFile.FromAnswer(answer, folder, null);
        }
    }
}

namespace WinRT.Interop
{
    public static class InitializeWithWindow
    {
        /// <summary>Makes the window with this handle the owner of a picker.</summary>
        public static void Initialize(object target, IntPtr hwnd)
        {
            if (target is Windows.Storage.Pickers.PickerBase picker)
                picker.Owner = hwnd;
        }
    }

    public static class WindowNative
    {
        public static IntPtr GetWindowHandle(object target) =>
            (target as Microsoft.UI.Xaml.Window)?.Handle ?? throw new ArgumentException("Not a window.", nameof(target));
    }
}
