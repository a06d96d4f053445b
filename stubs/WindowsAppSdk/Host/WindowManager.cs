// Stand-in for the window side of the Windows head (the Windows App SDK's window activation and the
// MAUI Windows lifecycle hooks): creates a platform window per MAUI window, keeps them in z-order,
// raises Created/Activated/Deactivated/Destroying, and ends the app when its last window closes.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace WindowsAppSdk.Host
{
    public sealed class WindowManager
    {
        readonly List<MauiWinUIWindow> _open = new();
        MauiWinUIWindow _active;

        public static WindowManager Current { get; } = new();

        /// <summary>The window on top (the last one activated), or null when none is open.</summary>
        public MauiWindow Top => _open.Count > 0 ? _open[^1].MauiWindow as MauiWindow : null;

        /// <summary>A new start of the app begins with no windows.</summary>
        internal void Reset()
        {
            _open.Clear();
            _active = null;
        }

        internal void OpenWindow(IApplication application, IMauiContext applicationContext, IPersistedState state)
        {
            var platformWindow = new MauiWinUIWindow();
            var scope = applicationContext.Services.CreateScope();
            var context = new MauiContext(new HostServices(scope.ServiceProvider, platformWindow));
            foreach (var service in context.Services.GetServices<IMauiInitializeScopedService>())
                service.Initialize(context.Services);

            // Listed before the app creates its window: a page's Appearing or Loaded handler may close every other window.
            _open.Add(platformWindow);
            var window = application.CreateWindow(state == null ? new ActivationState(context) : new ActivationState(context, state));
            platformWindow.MauiWindow = window;
            platformWindow.SetWindowHandler(window, context);
            // A desktop-sized frame, so adaptive triggers pick the layout a Windows window shows.
            window.FrameChanged(new Rect(0, 0, 1366, 768));
            platformWindow.Activated += (_, e) => OnActivated(platformWindow, e.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated);
            platformWindow.Closed += (_, _) => OnClosed(platformWindow, scope);
            if (window is MauiWindow mauiWindow)
            {
                mauiWindow.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(MauiWindow.Page))
                        TextScreen.Current.Changed();
                };
                mauiWindow.ModalPushed += (_, e) =>
                {
                    e.Modal.ToHandler(context);
                    TextScreen.Current.Changed();
                };
                mauiWindow.ModalPopped += (_, _) => TextScreen.Current.Changed();
            }

            window.Created();
            platformWindow.Activate();
        }

        void OnActivated(MauiWinUIWindow platformWindow, bool activated)
        {
            var window = platformWindow.MauiWindow;
            if (!activated)
            {
                window.Deactivated();
                return;
            }
            if (_active == platformWindow)
                return;
            _active?.Deactivate();
            _active = platformWindow;
            _open.Remove(platformWindow);
            _open.Add(platformWindow);
            window.Activated();
            TextScreen.Current.Changed();
        }

        void OnClosed(MauiWinUIWindow platformWindow, IServiceScope scope)
        {
            var window = platformWindow.MauiWindow;
            _open.Remove(platformWindow);
            if (_active == platformWindow)
            {
                _active = null;
                window.Deactivated();
            }
            window.Destroying();
            scope.Dispose();
            TextScreen.Current.Changed();
            if (_open.Count == 0)
                Microsoft.UI.Xaml.Application.Current?.Exit();
            else
                _open[^1].Activate();
        }
    }
}
