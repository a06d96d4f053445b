using DalneVel.Views.LoginView;
using Microsoft.Maui.Controls;
using WindowsAppSdk.Host;
using Xunit;

namespace DalneVel.Tests.App;

/// <summary>
/// Starts the app as its WinUI head does (Main → MauiProgram → DalneVel.App → first window) on the
/// host stand-in and reads the text screen.
/// </summary>
[Collection("App")]
public class AppStartTests
{
    [Fact]
    public void Start_OpensTheSignInPage()
    {
        TextScreen.Current.Output = TextWriter.Null;
        var appThread = new Thread(() => Microsoft.UI.Xaml.Application.Start(_ => new DalneVel.WinUI.App()));
        appThread.Start();
        try
        {
            var page = WaitFor(() => WindowManager.Current.Top?.Page);

            var signIn = Assert.IsType<AuthBasePage>(page);
            var container = Assert.IsType<ContentView>(signIn.FindByName("ContentContainer"));
            Assert.IsType<LoginPage>(container.Content);

            var lines = TextScreen.Current.Render();
            Assert.Contains("Login", lines);
            Assert.Contains(lines, l => l.StartsWith("[UsernameEntry]"));
            Assert.Contains(lines, l => l.StartsWith("[PasswordEntry]"));
            Assert.Contains("(Login)", lines);
        }
        finally
        {
            UiThread.Current?.Invoke(() => Microsoft.Maui.Controls.Application.Current?.Quit());
            Assert.True(appThread.Join(TimeSpan.FromSeconds(10)), "The app did not end after Quit.");
        }
    }

    /// <summary>Reads a value on the UI thread until the started app has one.</summary>
    static T WaitFor<T>(Func<T> read) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            var value = UiThread.Current?.Invoke(read);
            if (value != null)
                return value;
            Thread.Sleep(50);
        }
        throw new TimeoutException("The app showed no page.");
    }
}
