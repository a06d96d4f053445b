using DalneVel.Tests.Support;
using DalneVel.Views.LoginView;
using Microsoft.Maui.Controls;
using Xunit;

namespace DalneVel.Tests.App;

/// <summary>
/// The app started as its WinUI head starts it (Main → MauiProgram → DalneVel.App → first window)
/// on the host stand-in opens on the sign-in page.
/// </summary>
[Collection("App")]
public class AppStartTests(AppFixture app)
{
    [Fact]
    public void Start_OpensTheSignInPage()
    {
        var signIn = Assert.IsType<AuthBasePage>(app.FirstPage);
        var container = Assert.IsType<ContentView>(AppFixture.OnUi(() => signIn.FindByName("ContentContainer")));
        Assert.IsType<LoginPage>(AppFixture.OnUi(() => container.Content));

        var lines = app.StartScreen;
        Assert.Contains("Login", lines);
        Assert.Contains(lines, l => l.StartsWith("[UsernameEntry]"));
        Assert.Contains(lines, l => l.StartsWith("[PasswordEntry]"));
        Assert.Contains("(Login)", lines);
    }
}
