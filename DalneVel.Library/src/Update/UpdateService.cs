/*
 * Checks a blob storage container, reached through a SAS URL from configuration, for XML data,
 * images and installers, and downloads them. One container client built in the constructor serves
 * every call. Listing methods log errors and return what they collected; downloads write to a .tmp
 * file first and replace the target only once the transfer finishes. The installer members cover
 * finding the highest-versioned installer by file name, reading the installed version, downloading
 * the installer to the temp folder, and launching it before the process exits.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;
using System.Text.RegularExpressions;
using Serilog;

namespace DalneVel.Library.Service.Update;

public class UpdateService
{
    private readonly IConfiguration _configuration;
    private readonly BlobContainerClient _containerClient;

    /// <summary>
    /// Reads AzureStorage:SasUrl; the SAS token in that URL authorizes every later container
    /// request.
    /// </summary>
    public UpdateService(IConfiguration configuration)
    {
        _configuration = configuration;
        var sasUrl = _configuration["AzureStorage:SasUrl"];
        _containerClient = new BlobContainerClient(new Uri(sasUrl));
    }

    /// <summary>
    /// Enumerates every blob and keeps names ending in .xml, case-insensitively. If listing fails
    /// midway the error is logged and the names gathered so far are returned, so an empty list can
    /// mean either no XML blobs or a failure.
    /// </summary>
    public async Task<List<string>> GetXmlFilesFromBlobStorage()
    {
        var xmlFiles = new List<string>();
        try
        {
            await foreach (var blob in _containerClient.GetBlobsAsync())
            {
                if (blob.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    xmlFiles.Add(blob.Name);
                }
            }
        }
        catch (Azure.RequestFailedException ex)
        {
            Serilog.Log.Error(ex, "Azure request failed with code {ErrorCode}", ex.ErrorCode);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Unexpected error while listing blobs");
        }
        return xmlFiles;
    }

    /// <summary>
    /// Remote properties are fetched before the local check, so any failure there, such as a
    /// missing blob, yields false even when the local file is absent. With the blob present, a
    /// missing local file counts as updated; otherwise the blob's LastModified is compared with the
    /// local last write time.
    /// </summary>
    public async Task<bool> IsXmlFileUpdatedAsync(string localXmlFilePath, string remoteXmlFileName)
    {
        try
        {
            var blobClient = _containerClient.GetBlobClient(remoteXmlFileName);
            var blobProperties = await blobClient.GetPropertiesAsync();

            if (!File.Exists(localXmlFilePath))
            {
                return true;
            }

            var localLastModified = File.GetLastWriteTime(localXmlFilePath);
            return blobProperties.Value.LastModified > localLastModified;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The existing local file is replaced only after the download into localFilePath.tmp
    /// completes, so a failed transfer leaves the previous copy untouched; a leftover .tmp from an
    /// earlier attempt is removed first. On failure the partial .tmp is deleted and the exception
    /// rethrown.
    /// </summary>
    public async Task DownloadXmlFileAsync(string remoteXmlFileName, string localFilePath)
    {
        string tempFilePath = localFilePath + ".tmp";
        try
        {
            var blobClient = _containerClient.GetBlobClient(remoteXmlFileName);
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }

            await blobClient.DownloadToAsync(tempFilePath);

            if (File.Exists(localFilePath))
            {
                File.Delete(localFilePath);
            }

            File.Move(tempFilePath, localFilePath);
        }
        catch
        {
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
            throw;
        }
    }

    /// <summary>
    /// Same listing pattern as the XML lookup, matching .png, .jpg and .jpeg names.
    /// </summary>
    public async Task<List<string>> GetImageFilesFromBlobStorage()
    {
        var imageFiles = new List<string>();
        try
        {
            await foreach (var blob in _containerClient.GetBlobsAsync())
            {
                if (blob.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || blob.Name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || blob.Name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    imageFiles.Add(blob.Name);
                }
            }
        }
        catch (Azure.RequestFailedException ex)
        {
            Serilog.Log.Error(ex, "Azure request failed with code {ErrorCode}", ex.ErrorCode);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Unexpected error while listing image blobs");
        }
        return imageFiles;
    }

    /// <summary>
    /// Saves beside the executable under the blob's bare file name, so a blob named
    /// "images/device.png" lands as "device.png" in the base folder, overwriting any file of that
    /// name. Errors rethrow after the .tmp cleanup.
    /// </summary>
    public async Task DownloadImageFileAsync(string remoteImageFileName)
    {
        var blobClient = _containerClient.GetBlobClient(remoteImageFileName);
        // Save images in the app base directory (next to the executable)
        var baseDir = AppContext.BaseDirectory;
        Directory.CreateDirectory(baseDir);
        var localFilePath = Path.Combine(baseDir, Path.GetFileName(remoteImageFileName));
        string tempFilePath = localFilePath + ".tmp";

        try
        {
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }

            await blobClient.DownloadToAsync(tempFilePath);

            if (File.Exists(localFilePath))
            {
                File.Delete(localFilePath);
            }

            File.Move(tempFilePath, localFilePath);

            Serilog.Log.Information("Image {FileName} downloaded to {LocalPath}", remoteImageFileName, localFilePath);
        }
        catch
        {
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
            throw;
        }
    }

    /// <summary>
    /// Here every error is caught by a single handler; partial results are returned the same way as
    /// in the other listings.
    /// </summary>
    public async Task<List<string>> GetExeFilesFromBlobStorage()
    {
        var exeFiles = new List<string>();
        try
        {
            await foreach (var blob in _containerClient.GetBlobsAsync())
            {
                if (blob.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    exeFiles.Add(blob.Name);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error listing exe blobs");
        }
        return exeFiles;
    }

    public Version? ExtractVersionFromFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        // Look for pattern like "v1.0.0.0" or "v1.0.0"
        var match = Regex.Match(fileName, @"v(\d+(?:\.\d+){1,3})", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        if (Version.TryParse(match.Groups[1].Value, out var version))
        {
            return version;
        }
        return null;
    }

    /// <summary>
    /// Returns the first source that parses: the product version of the app executable in the base
    /// folder, then its file version, then the entry (or executing) assembly's version, then a
    /// Version string under a current-user registry key. A ProductVersion with extra text, such as
    /// a "+" suffix, fails TryParse and falls through to the file version. Exceptions are logged
    /// and give null.
    /// </summary>
    public Version? GetLocalInstalledVersion()
    {
        try
        {
            // 1) Try to read version from local DalneVel.exe located in the app base folder (installed app folder)
            var baseDir = AppContext.BaseDirectory; // typically the installed folder
            var exePath = Path.Combine(baseDir, "DalneVel.exe");
            if (File.Exists(exePath))
            {
                var fvi = FileVersionInfo.GetVersionInfo(exePath);
                if (!string.IsNullOrWhiteSpace(fvi.ProductVersion) && Version.TryParse(fvi.ProductVersion, out var pv))
                {
                    return pv;
                }
                if (!string.IsNullOrWhiteSpace(fvi.FileVersion) && Version.TryParse(fvi.FileVersion, out var fv))
                {
                    return fv;
                }
            }

            // 2) Fallback: current assembly version of this library/app
            var asmVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())?.GetName()?.Version;
            if (asmVersion != null)
            {
                return asmVersion;
            }

            // 3) Last resort: registry (if installer stored a version string)
            using var key = Registry.CurrentUser.OpenSubKey("Software\\GALDATRA Software\\DalneVel");
            if (key != null)
            {
                var versionStr = key.GetValue("Version") as string;
                if (!string.IsNullOrWhiteSpace(versionStr) && Version.TryParse(versionStr, out var v))
                {
                    return v;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error determining local installed version");
        }
        return null;
    }

    /// <summary>
    /// Considers only .exe blobs whose names start with installerPrefix and carry a parsable
    /// version. Versions compare numerically, so "Setup_v1.10.exe" beats "Setup_v1.9.exe" though it
    /// sorts lower as text; on equal versions the first one listed is kept. Null when none qualify
    /// or listing fails.
    /// </summary>
    public async Task<(string remoteFileName, Version version)?> GetLatestInstallerFromBlobAsync(string installerPrefix)
    {
        try
        {
            Version? latestVersion = null;
            string? latestFile = null;
            await foreach (var blob in _containerClient.GetBlobsAsync())
            {
                if (!blob.Name.StartsWith(installerPrefix, StringComparison.OrdinalIgnoreCase) || !blob.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var v = ExtractVersionFromFileName(blob.Name);
                if (v == null)
                {
                    continue;
                }
                if (latestVersion == null || v > latestVersion)
                {
                    latestVersion = v;
                    latestFile = blob.Name;
                }
            }
            if (latestFile != null && latestVersion != null)
            {
                return (latestFile, latestVersion);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error finding latest installer");
        }
        return null;
    }

    /// <summary>
    /// Downloads into a DalneVelUpdates folder under the user temp path with the same
    /// .tmp-then-move steps, but reports failure by returning null instead of throwing.
    /// </summary>
    public async Task<string?> DownloadInstallerAsync(string remoteFileName)
    {
        var blobClient = _containerClient.GetBlobClient(remoteFileName);
        var tempDir = Path.Combine(Path.GetTempPath(), "DalneVelUpdates");
        Directory.CreateDirectory(tempDir);

        var localPath = Path.Combine(tempDir, Path.GetFileName(remoteFileName));
        var tempFilePath = localPath + ".tmp";

        try
        {
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }

            await blobClient.DownloadToAsync(tempFilePath);

            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }

            File.Move(tempFilePath, localPath);
            return localPath;
        }
        catch
        {
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
            return null;
        }
    }

    /// <summary>
    /// Returns without exiting when the file is missing or launching fails, leaving the app
    /// running; on success the process ends with code 0 right after the installer starts. On
    /// Windows the runas verb asks for elevation; with showWizard false the installer gets silent,
    /// no-restart arguments.
    /// </summary>
    public void RunInstallerAndExit(string installerPath, bool showWizard = true)
    {
        try
        {
            if (!File.Exists(installerPath))
            {
                Serilog.Log.Error("Installer not found at {Path}", installerPath);
                return;
            }

            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true,
                // ensure elevation for installing per-machine; other systems' shells take only "open"
                Verb = OperatingSystem.IsWindows() ? "runas" : "open",
                Arguments = showWizard ? string.Empty : "/VERYSILENT /NORESTART"
            };

            Process.Start(psi);

            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to launch installer");
        }
    }
}
