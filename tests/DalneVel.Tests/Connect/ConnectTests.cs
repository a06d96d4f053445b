using DalneVel.Library.Context;
using DalneVel.Tests.Support;
using DalneVel.ViewModels;
using DalneVel.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Xunit;
using MauiApp = Microsoft.Maui.Controls.Application;

namespace DalneVel.Tests.Connect;

/// <summary>
/// Connect to a relay: the chosen port through CommunicationPortViewModel's Connect, LoaderPage's
/// identity request (after its 5 s wait) and the window it ends on.
/// </summary>
[Collection("App")]
public class ConnectTests(AppFixture app)
{
    [Fact]
    public void Connect_ToTheRelay_OpensDeviceHomeWithItsIdentity()
    {
        using var relay = Relay.Start();
        // SelectedDeviceContext is static, so it keeps whatever earlier tests of the App
        // collection set; this test sets the values it depends on itself.
        SelectedDeviceContext.IsDeviceAvailable = true;
        SelectedDeviceContext.SiteName = "Substation 7";

        Connect(relay.Path);

        // The wait ends only when a single window is left and its title is Device Home.
        AppFixture.WaitFor(() => MauiApp.Current.Windows.Count == 1 && MauiApp.Current.Windows[0].Title == "Device Home");
        AppFixture.WaitForLine("DVR-9000-SAMPLE");
        var lines = AppFixture.Screen.Render();
        Assert.Contains("Substation 7", lines);
        Assert.Contains("1.2", lines); // hardware "12"
        Assert.Contains("1.0", lines); // firmware "10"
        Assert.Equal(relay.Path, SelectedDeviceContext.SelectedPort);
        Assert.Same(MauiApp.Current.Windows[0], SelectedDeviceContext.CurrentMainWindow);
    }

    /// <summary>A prefix that does not start "GALDATRA", or no reply at all, ends on quick connect with the code's alert.</summary>
    [Theory]
    [InlineData("Not a Valid Device", "--company", "ABC")]
    [InlineData("Could not connect. Please try again.")]
    public void Connect_Refused_ReturnsToQuickConnectWithAlert(string message, params string[] relayOptions)
    {
        // With options, the relay reports company ABC, so its identity lacks the expected prefix;
        // with none, Relay.Silent stands for the no-reply case.
        using var relay = relayOptions.Length > 0 ? Relay.Start(relayOptions) : Relay.Silent();

        Connect(relay.Path);

        AppFixture.WaitForLine(message, 40);
        Assert.True(AppFixture.OnUi(() => MauiApp.Current.Windows.Any(w => w.Page is MainPage)
            && !MauiApp.Current.Windows.Any(w => w.Page is LoaderPage)));
        // Answering the alert leaves no dialog open for the next test.
        AppFixture.Screen.Tap("OK");
    }

    [Fact]
    public void Connect_WithNoPort_AsksForOne()
    {
        AppFixture.OnUi(() =>
        {
            var popup = MauiProgram.ServiceProvider.GetRequiredService<CommunicationPortPopup>();
            ((CommunicationPortViewModel)popup.BindingContext).ConnectToPortCommand.Execute(null);
            return popup;
        });

        AppFixture.WaitForLine("Please select communication port.");
        AppFixture.Screen.Tap("OK");
    }

    static void Connect(string port) => AppFixture.OnUi(() =>
    {
        var viewModel = MauiProgram.ServiceProvider.GetRequiredService<CommunicationPortViewModel>();
        viewModel.SelectedPort = port;
        viewModel.ConnectToPortCommand.Execute(null);
        return viewModel;
    });
}
