using System.Diagnostics;
using DalneVel.Library.Context;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Library.Service.FileServices;
using DalneVel.Library.Service.Update;
using DalneVel.Tests.Support;
using DalneVel.ViewModels.NavigationViewModels;
using DalneVel.Views.CommonNavigation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Xunit;
using MauiApp = Microsoft.Maui.Controls.Application;

namespace DalneVel.Tests.Update;

/// <summary>
/// Device Home → UPDATE against the Blob storage stand-in: model files that are missing or newer on
/// the server go into Resources/Pdb (the test output's copy), an installer no newer than the program
/// is left alone, and an unreachable server gives an error and changes nothing.
/// </summary>
[Collection("App")]
public class UpdateTests(AppFixture app)
{
    const string Model = "DVR-7000-UPDTST.xml";
    static readonly string[] Installers = { "DalneVel_Setup_v0.0.9.exe", "DalneVel_Setup_v0.0.10.exe", "Other_Setup_v5.0.0.exe" };

    static readonly string PdbFolder = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb");

    /// <summary>Opens Device Home for the sample model, offline, on a view model with the given update service.</summary>
    static Window OpenHome(IConfiguration configuration) => AppFixture.OnUi(() =>
    {
        SelectedDeviceContext.SelectedPort = string.Empty;
        SelectedDeviceContext.IsDeviceAvailable = false;
        SelectedDeviceContext.SelectedDeviceDbName = SelectedDeviceContext.SelectedDeveiceModelName = "DVR-9000-SAMPLE";
        var services = MauiProgram.ServiceProvider;
        var viewModel = new SidePanelNavigationViewModel(services.GetRequiredService<IDeviceModelDetailService>(), services.GetRequiredService<IDeviceService>(),
            services.GetRequiredService<SettingsSaveService>(), new UpdateService(configuration));
        var window = new Window(new NavigationPage(new SidePanelNavigation(viewModel))) { Title = "Device Home" };
        MauiApp.Current.OpenWindow(window);
        return window;
    });

    static void Close(Window window) => AppFixture.OnUi(() =>
    {
        if (MauiApp.Current.Windows.Count > 1)
            MauiApp.Current.CloseWindow(window);
        return window;
    });

    /// <summary>Taps UPDATE, waits for the popup with the message and closes it.</summary>
    static void Update(string message)
    {
        AppFixture.WaitForLine("(UPDATE)");
        DeviceHome.TapThrough(message, "UPDATE");
    }

    [Fact]
    public void Update_DownloadsAMissingModelOnce_AndLeavesAnOlderInstaller()
    {
        using var server = new UpdateServer(Installers.Append(Model).ToArray());
        var local = Path.Combine(PdbFolder, Model);
        var window = OpenHome(server.Configuration);
        var installerFolder = Path.Combine(Path.GetTempPath(), "DalneVelUpdates");
        try
        {
            Update("The latest update has been downloaded.");
            Assert.Equal("<" + Model + "/>", File.ReadAllText(local));
            var downloaded = File.GetLastWriteTimeUtc(local);

            // Now the local file is newer than the server's: a second update leaves it.
            Update("The latest update has been downloaded.");
            Assert.Equal(downloaded, File.GetLastWriteTimeUtc(local));
            Assert.All(Installers, name => Assert.False(File.Exists(Path.Combine(installerFolder, name))));
        }
        finally
        {
            File.Delete(local);
            Close(window);
        }
    }

    [Fact]
    public async Task LatestInstaller_IsChosenByTheVersionInItsName()
    {
        using var server = new UpdateServer(Installers);
        var latest = await new UpdateService(server.Configuration).GetLatestInstallerFromBlobAsync("DalneVel_Setup");
        Assert.Equal(("DalneVel_Setup_v0.0.10.exe", new Version(0, 0, 10)), latest);
    }

    [Fact]
    public void Update_WithTheServerDown_ShowsAnErrorAndChangesNothing()
    {
        var before = Directory.GetFiles(PdbFolder);
        var window = OpenHome(UpdateServer.Config("http://127.0.0.1:1/devstoreaccount1/dalnevel"));
        try
        {
            // The storage client retries a refused connection five times (about 25 s) before the listing fails.
            AppFixture.WaitForLine("(UPDATE)");
            var clock = Stopwatch.StartNew();
            AppFixture.Screen.Tap("UPDATE");
            AppFixture.WaitForLine("Unable to reach the update server. Please check your connection and try again.", 45);
            AppFixture.Screen.Tap("OK");
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(45), $"took {clock.Elapsed}");
            Assert.Equal(before, Directory.GetFiles(PdbFolder));
        }
        finally
        {
            Close(window);
        }
    }
}
