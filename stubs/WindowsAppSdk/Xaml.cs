// Stand-in for WinUI 3 (Microsoft.UI.Xaml in the Windows App SDK): the application object with its
// UI thread and message loop, windows with a handle, and the framework element a handler renders to.
// Plain stand-in: there is no screen; WindowsAppSdk.Host runs the loop and prints the text screen.
using WindowsAppSdk.Host;

namespace Microsoft.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public class ApplicationInitializationCallbackParams
    {
    }

    public class LaunchActivatedEventArgs
    {
        public string Arguments { get; }

        public LaunchActivatedEventArgs(string arguments)
        {
            Arguments = arguments;
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }

        protected Application()
        {
            Current = this;
        }

        /// <summary>
        /// Runs the UI thread on the calling thread: the callback creates the application object,
        /// which is then launched; returns when the application exits.
        /// </summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            var ui = UiThread.StartOnCurrentThread();
            System.Runtime.ExceptionServices.ExceptionDispatchInfo launchFailure = null;
            ui.Dispatch(() =>
            {
                try
                {
                    callback(new ApplicationInitializationCallbackParams());
                    Current.OnLaunched(new LaunchActivatedEventArgs(string.Join(" ", Environment.GetCommandLineArgs().Skip(1))));
                }
                catch (Exception e)
                {
                    // An app that fails to launch ends, as on Windows.
                    launchFailure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e);
                    ui.Stop();
                }
            });
            TextScreen.Current.StartReadingConsole();
            ui.Run();
            launchFailure?.Throw();
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }

        public void Exit()
        {
            UiThread.Current?.Stop();
        }
    }

    public class UIElement
    {
    }

    /// <summary>The platform element behind a MAUI view; its size is the view's size.</summary>
    public class FrameworkElement : UIElement
    {
        internal Microsoft.Maui.IView View { get; set; }

        public double ActualWidth => Size(View?.Frame.Width ?? 0, View?.Width ?? -1);

        public double ActualHeight => Size(View?.Frame.Height ?? 0, View?.Height ?? -1);

        static double Size(double frame, double requested) => frame > 0 ? frame : Math.Max(0, requested);
    }

    public class WindowEventArgs : EventArgs
    {
    }

    public enum WindowActivationState
    {
        CodeActivated,
        Deactivated
    }

    public class WindowActivatedEventArgs : EventArgs
    {
        public WindowActivationState WindowActivationState { get; internal set; }
    }

    /// <summary>A top-level window. Each has its own non-zero handle while it is open.</summary>
    public class Window
    {
        static long s_lastHandle = 0x10000;
        static readonly Dictionary<IntPtr, Window> s_open = new();

        internal IntPtr Handle { get; }

        public string Title { get; set; }

        public event EventHandler<WindowActivatedEventArgs> Activated;

        public event EventHandler<WindowEventArgs> Closed;

        public Window()
        {
            Handle = new IntPtr(Interlocked.Add(ref s_lastHandle, 4));
            lock (s_open)
                s_open[Handle] = this;
        }

        internal static Window FromHandle(IntPtr hwnd)
        {
            lock (s_open)
                return s_open.TryGetValue(hwnd, out var window) ? window : null;
        }

        public void Activate()
        {
            Activated?.Invoke(this, new WindowActivatedEventArgs { WindowActivationState = WindowActivationState.CodeActivated });
        }

        internal void Deactivate()
        {
            Activated?.Invoke(this, new WindowActivatedEventArgs { WindowActivationState = WindowActivationState.Deactivated });
        }

        bool _closed;

        public void Close()
        {
            if (_closed)
                return;
            _closed = true;
            lock (s_open)
                s_open.Remove(Handle);
            Closed?.Invoke(this, new WindowEventArgs());
        }
    }
}

namespace Microsoft.UI.Xaml.Markup
{
    /// <summary>Implemented by the XAML compiler's code for the application; nothing here calls it.</summary>
    public interface IXamlMetadataProvider
    {
    }
}
