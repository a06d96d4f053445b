// Stand-in for the Windows implementation of Essentials' file system (Microsoft.Maui.Storage): the
// app's data lives under the user's local data folder (DALNEVEL_APPDATA overrides it, e.g. for tests),
// package files beside the program.
using Microsoft.Maui.Storage;

namespace WindowsAppSdk.Host
{
    sealed class HostFileSystem : IFileSystem
    {
        public string CacheDirectory => Folder(Path.Combine(Path.GetTempPath(), AppName));

        public string AppDataDirectory => Folder(Environment.GetEnvironmentVariable("DALNEVEL_APPDATA") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppName));

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));

        static string AppName => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "App";

        static string Folder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
