// Stand-in for the Windows handlers of MAUI (ApplicationHandler, WindowHandler and the view handlers of
// Microsoft.Maui.Core for Windows): the host's part of opening, closing and quitting, and a platform
// element per page. Registered by the host around the app's own services, as the Windows head does.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Page = Microsoft.Maui.Controls.Page;
using XamlWindow = Microsoft.UI.Xaml.Window;

namespace WindowsAppSdk.Host
{
    /// <summary>
    /// The services a MauiContext of the host sees: the app's own, plus the host's handlers, the
    /// platform window of a window scope and the alert dialog of the text screen.
    /// </summary>
    sealed class HostServices : IServiceProvider, IKeyedServiceProvider
    {
        const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";

        readonly IServiceProvider _inner;
        readonly object _platform;
        HostHandlers _handlers;

        public HostServices(IServiceProvider inner, object platform)
        {
            _inner = inner;
            _platform = platform;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IMauiHandlersFactory))
                return _handlers ??= new HostHandlers(_inner.GetRequiredService<IMauiHandlersFactory>());
            if (_platform != null && serviceType.IsInstanceOfType(_platform) && serviceType != typeof(object))
                return _platform;
            return _inner.GetService(serviceType);
        }

        public object GetKeyedService(Type serviceType, object serviceKey)
        {
            if (serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && Equals(serviceKey, DisplayAlertKey))
                return (Func<Page, AlertArguments, Task<bool>>)TextScreen.Current.ShowAlert;
            return (_inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for type '{serviceType}' with key '{serviceKey}'.");
    }

    /// <summary>The app's handler registrations, with the host's handlers for applications, windows and views.</summary>
    sealed class HostHandlers : IMauiHandlersFactory
    {
        readonly IMauiHandlersFactory _inner;

        public HostHandlers(IMauiHandlersFactory inner)
        {
            _inner = inner;
        }

        public Type GetHandlerType(Type iview) =>
            typeof(IApplication).IsAssignableFrom(iview) ? typeof(HostApplicationHandler)
            : typeof(IWindow).IsAssignableFrom(iview) ? typeof(HostWindowHandler)
            : typeof(IView).IsAssignableFrom(iview) ? typeof(HostViewHandler)
            : _inner.GetHandlerType(iview);

        public IElementHandler GetHandler(Type type) =>
            GetHandlerType(type) is { } handlerType && handlerType.Assembly == typeof(HostHandlers).Assembly
                ? (IElementHandler)Activator.CreateInstance(handlerType)
                : _inner.GetHandler(type);

        public IElementHandler GetHandler<T>() where T : IElement => GetHandler(typeof(T));

        public IMauiHandlersCollection GetCollection() => _inner.GetCollection();

        public object GetService(Type serviceType) => _inner.GetService(serviceType);
    }

    /// <summary>The application's handler: its platform view is the WinUI application.</summary>
    sealed class HostApplicationHandler : ApplicationHandler
    {
        static readonly CommandMapper<IApplication, ApplicationHandler> HostCommandMapper = new(CommandMapper)
        {
            [nameof(IApplication.OpenWindow)] = (handler, application, args) =>
                WindowManager.Current.OpenWindow(application, handler.MauiContext, (args as OpenWindowRequest)?.State),
            [nameof(IApplication.CloseWindow)] = (handler, application, args) =>
                ((args as IWindow)?.Handler?.PlatformView as XamlWindow)?.Close(),
            ["Terminate"] = (handler, application, args) => (handler.PlatformView as Microsoft.UI.Xaml.Application)?.Exit(),
        };

        public HostApplicationHandler()
            : base(null, HostCommandMapper)
        {
        }

        protected override object CreatePlatformElement() => Microsoft.UI.Xaml.Application.Current;
    }

    /// <summary>A window's handler: its platform view is the MauiWinUIWindow of the window's scope; it gives the page its handler.</summary>
    sealed class HostWindowHandler : WindowHandler
    {
        static readonly PropertyMapper<IWindow, IWindowHandler> HostMapper = new(Mapper)
        {
            [nameof(IWindow.Content)] = (handler, window) => window.Content?.ToHandler(handler.MauiContext),
            [nameof(IWindow.Title)] = (handler, window) =>
            {
                if (handler.PlatformView is XamlWindow platform)
                    platform.Title = window.Title;
            },
        };

        public HostWindowHandler()
            : base(HostMapper)
        {
        }

        protected override object CreatePlatformElement() =>
            MauiContext?.Services.GetService<Microsoft.Maui.MauiWinUIWindow>() ?? new Microsoft.Maui.MauiWinUIWindow();
    }

    /// <summary>
    /// A view's handler: a platform element the size of the view, nothing drawn. For a navigation page
    /// it shows the top page of the requested stack (giving it its handler) and reports the navigation done.
    /// </summary>
    sealed class HostViewHandler : ViewHandler<IView, Microsoft.UI.Xaml.FrameworkElement>
    {
        static readonly CommandMapper<IView, IViewHandler> HostCommandMapper = new(ViewCommandMapper)
        {
            [nameof(IStackNavigation.RequestNavigation)] = (handler, view, args) =>
            {
                if (view is not IStackNavigation navigation || args is not NavigationRequest request)
                    return;
                request.NavigationStack.LastOrDefault()?.ToHandler(handler.MauiContext);
                navigation.NavigationFinished(request.NavigationStack);
                TextScreen.Current.Changed();
            },
        };

        public HostViewHandler()
            : base(ViewMapper, HostCommandMapper)
        {
        }

        protected override Microsoft.UI.Xaml.FrameworkElement CreatePlatformView() => new() { View = VirtualView };
    }
}
