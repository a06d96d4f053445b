// Stand-in for the MAUI Windows head (Microsoft.Maui.MauiWinUIApplication and MauiWinUIWindow from
// Microsoft.Maui.Core for Windows): builds the MauiApp, gives the MAUI application its handler and
// opens its first window, as MauiWinUIApplication.OnLaunched does on Windows.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using WindowsAppSdk.Host;

namespace Microsoft.Maui
{
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
    {
        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; private set; }

        public IApplication Application { get; private set; }

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            IPlatformApplication.Current = this;
            var mauiApp = CreateMauiApp();
            var applicationContext = new MauiContext(new HostServices(mauiApp.Services, this));
            Services = applicationContext.Services;
            Application = Services.GetRequiredService<IApplication>();
            this.SetApplicationHandler(Application, applicationContext);
            WindowManager.Current.OpenWindow(Application, applicationContext, null);
        }
    }

    /// <summary>The platform window of a MAUI window (its handler's PlatformView).</summary>
    public class MauiWinUIWindow : Microsoft.UI.Xaml.Window
    {
        public IntPtr WindowHandle => Handle;

        internal IWindow MauiWindow { get; set; }
    }
}
