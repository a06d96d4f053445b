/*
 * Builds the app at startup. It sets up daily rolling Serilog file logging and the QuestPDF
 * licence, then loads a required appsettings.json and registers fonts. It then sends all ILogger
 * output to Serilog and registers pages, view models and services with the dependency container.
 * Finally it builds the app and keeps its service provider in a static property, so other code can
 * resolve services after startup.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using DalneVel.Library.Service;
using DalneVel.Library.Service.Credential;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Library.Service.FileServices;
using DalneVel.Library.Service.Update;
using DalneVel.ViewModels;
using DalneVel.ViewModels.EventRecordViewModel;
using DalneVel.ViewModels.LoginViewModels;
using DalneVel.ViewModels.NavigationViewModels;
using DalneVel.ViewModels.SettingViewModels;
using DalneVel.ViewModels.SettingViewModels.PopUp;
using DalneVel.ViewModels.TripCertificateViewModel;
using DalneVel.Views;
using DalneVel.Views.CalibrationCertificateView;
using DalneVel.Views.CommonNavigation;
using DalneVel.Views.LoginView;
using DalneVel.Views.MasterView;
using DalneVel.Views.PopUp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Hosting;
using Serilog;
using SkiaSharp.Views.Maui.Controls.Hosting;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using QuestPDF.Infrastructure;

namespace DalneVel
{
    /// <summary>
    /// Static composition root. ServiceProvider stays null until CreateMauiApp has run, so anything
    /// reading it earlier gets null.
    /// </summary>
    public static class MauiProgram
    {
        /// <summary>
        ///  Configured in CreateMauiApp()
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; }

        /// <summary>
        /// The steps run in this order so the static Serilog logger already exists when
        /// AddSerilog() wires it into MAUI logging further down.
        /// </summary>
        public static MauiApp CreateMauiApp()
        {
            // Serilog logger
            var logPath = Path.Combine(
      AppContext.BaseDirectory, // write next to the EXE / program root
      "logs", // subfolder
      "log-.txt"); // the rolling file

            // Creates the logs folder next to the program if it is missing, and does nothing if it
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

            // With a daily interval the sink puts the date between "log-" and ".txt", starting a
            // new file each day. Each file is capped at 1024*1024*1024 = 1,073,741,824 bytes, and
            // only the 7 newest files are kept. Only Error and Fatal events pass the minimum
            // level.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Error() // skip Verbose / Debug / Info
                .WriteTo.File(logPath,
                              rollingInterval: RollingInterval.Day, // new file each day
                              fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GB per daily file
                              retainedFileCountLimit: 7, // keep a week
                              outputTemplate:
  "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}{NewLine}{Exception}")
                .CreateLogger();

            // at app start-up
            QuestPDF.Settings.License = LicenseType.Community; // or LicenseType.Professional

            // Registrations below must all be added before Build(), because the container is fixed
            // after that.
            var builder = MauiApp.CreateBuilder();

            // optional: false makes startup fail if appsettings.json is missing. reloadOnChange
            // watches the file and refreshes values when it is edited.
            builder.Configuration.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
            // Exposes the builder's configuration instance as IConfiguration, so constructors can
            // request it.
            builder.Services.AddSingleton<IConfiguration>(builder.Configuration);

            // Makes App the root application and registers the Community Toolkit and SkiaSharp
            // handlers used by the views.
            builder
    .UseMauiApp<App>()
    .UseMauiCommunityToolkit()
    .UseSkiaSharp()
    .ConfigureFonts(fonts =>
    {
        // The second argument is the alias that XAML FontFamily values refer to. The first must
        // match the bundled font file name.
        fonts.AddFont("Inter-Regular.ttf", "InterRegular");
        fonts.AddFont("Inter-SemiBold.ttf", "InterSemiBold");
        fonts.AddFont("Inter-Medium.ttf", "InterMedium");
    });

            // Removes the default providers, so Serilog is the only log sink and its Error minimum
            // applies to all ILogger output.
            builder.Logging.ClearProviders();
            builder.Logging.AddSerilog();

            // Singletons live for the whole app and keep their state. Transient pages are created
            // anew on each resolve but still receive these shared view models.
            builder.Services.AddSingleton<QuickConnectViewModel>();
            builder.Services.AddTransient<MainPage>();

            //communication port services
            builder.Services.AddTransient<CommunicationPortViewModel>();
            builder.Services.AddTransient<CommunicationPortPopup>();

            //Device Services
            builder.Services.AddSingleton<IDeviceService, DeviceService>();


            builder.Services.AddSingleton<DeviceViewModel>();
            builder.Services.AddTransient<DevicePage>();
            builder.Services.AddSingleton<DeviceDetailViewModel>();
            builder.Services.AddTransient<HomeView>();
            builder.Services.AddSingleton<IDeviceModelDetailService, DeviceModelDetailService>();

            // Matrix pages
            builder.Services.AddSingleton<MatrixViewModel>();
            builder.Services.AddTransient<MatrixView>();
            builder.Services.AddTransient<CustomAlertPopup>();

            // common pages and viewmodels
            builder.Services.AddTransient<LoaderPage>();
            builder.Services.AddTransient<EraseView>();

            builder.Services.AddSingleton<EraseDataViewModel>();

            //popup service
            builder.Services.AddSingleton<IPopupService, PopupService>();

            //credential Service
            builder.Services.AddSingleton<CredentialService>();

            //login service
            builder.Services.AddSingleton<LoginPage>();
            builder.Services.AddSingleton<ForgotPasswordPage>();

            //Login ViewModels
            builder.Services.AddSingleton<LoginViewModel>();
            builder.Services.AddSingleton<ForgotPasswordViewModel>();
            // Transient, so each resolve builds a fresh base page.
            builder.Services.AddTransient<AuthBasePage>();

            // Nav headers
            builder.Services.AddSingleton<AppShell>();

            builder.Services.AddTransient<EraseView>();
            builder.Services.AddSingleton<EraseDataViewModel>();


            builder.Services.AddTransient<SettingView>();
            builder.Services.AddSingleton<SettingViewModel>();
            // A singleton popup: the same popup object and its view model are reused every time it
            // is shown.
            builder.Services.AddSingleton<EditSettingParameterPopup>();
            builder.Services.AddSingleton<SettingPopupViewModel>();

            // pages and viewmodels
            builder.Services.AddTransient<SidePanelNavigation>();
            builder.Services.AddSingleton<SidePanelNavigationViewModel>();

            builder.Services.AddTransient<MeteringView>();
            builder.Services.AddSingleton<MeteringViewModel>();

            builder.Services.AddTransient<EventRecordsView>();
            builder.Services.AddSingleton<EventRecordsViewModel>();

            builder.Services.AddTransient<FaultRecordsView>();
            builder.Services.AddSingleton<FaultRecordsViewModel>();

            builder.Services.AddSingleton<IFileSavePickerService, FileSavePickerService>();
            builder.Services.AddTransient<SettingsSaveService>();
            builder.Services.AddSingleton<UpdateService>();

            builder.Services.AddSingleton<TripViewModel>();
            builder.Services.AddTransient<TripTimeTest>();
            builder.Services.AddTransient<BIMatrixView>();
            builder.Services.AddSingleton<BIMatrixViewModel>();
            // One ModbusSerialService instance is shared by every consumer of IModbusService.
            builder.Services.AddSingleton<IModbusService, ModbusSerialService>();
            builder.Services.AddSingleton<TripCertificateViewModels>();
            builder.Services.AddTransient<TripView>();

            builder.Services.AddSingleton<CalibraionViewModel>();
            builder.Services.AddTransient<CalibrationCertificateView>();

            // Build fixes the registrations. Services added to builder.Services after this point
            // are not used.
            MauiApp app = builder.Build();
            // Stored so code outside constructor injection can resolve services through
            // MauiProgram.ServiceProvider.
            ServiceProvider = app.Services;
            return app;
        }
    }
}
