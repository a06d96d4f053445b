using DalneVel.Views.LoginView;

namespace DalneVel;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The first window is the sign-in page: AuthBasePage around the container's LoginPage.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var loginPage = MauiProgram.ServiceProvider.GetRequiredService<LoginPage>();
        return new Window(new AuthBasePage(loginPage)) { Title = "DalneVel" };
    }
}
