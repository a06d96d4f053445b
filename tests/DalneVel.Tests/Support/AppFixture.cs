using WindowsAppSdk.Host;
using Xunit;

namespace DalneVel.Tests.Support;

/// <summary>
/// Starts the app once for the "App" collection as its WinUI head does (Main → MauiProgram →
/// DalneVel.App → first window) on the host stand-in, with its app data in a temporary folder.
/// </summary>
public sealed class AppFixture : IDisposable
{
    readonly Thread _appThread;

    public AppFixture()
    {
        Environment.SetEnvironmentVariable("DALNEVEL_APPDATA", Directory.CreateTempSubdirectory("dalnevel-app-").FullName);
        TextScreen.Current.Output = TextWriter.Null;
        _appThread = new Thread(() => Microsoft.UI.Xaml.Application.Start(_ => new DalneVel.WinUI.App()));
        _appThread.Start();
        FirstPage = WaitFor(() => WindowManager.Current.Top?.Page);
        StartScreen = OnUi(() => Screen.Render());
    }

    /// <summary>The first window's page, and what the text screen showed then.</summary>
    public Microsoft.Maui.Controls.Page FirstPage { get; }
    public IReadOnlyList<string> StartScreen { get; }

    public static TextScreen Screen => TextScreen.Current;

    /// <summary>Runs code on the UI thread and returns its result.</summary>
    public static T OnUi<T>(Func<T> read) => UiThread.Current.Invoke(read);

    /// <summary>Runs an async job on the UI thread, as a tap would, and waits for it.</summary>
    public static void RunOnUi(Func<Task> job, int seconds = 60)
    {
        var task = UiThread.Current.Invoke(job);
        Assert.True(task.Wait(TimeSpan.FromSeconds(seconds)), "The job did not end in time.");
    }

    /// <summary>Reads a value on the UI thread until it is there (not null / true).</summary>
    public static T WaitFor<T>(Func<T> read, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var value = UiThread.Current != null ? UiThread.Current.Invoke(read) : default;
            if (value != null && !(value is bool b && !b))
                return value;
            Thread.Sleep(50);
        }
        throw new TimeoutException("The app did not reach the awaited state.");
    }

    /// <summary>Waits until the text screen shows a line containing the text.</summary>
    public static void WaitForLine(string text, int seconds = 30) =>
        WaitFor(() => Screen.Render().Any(l => l.Contains(text)), seconds);

    public void Dispose()
    {
        UiThread.Current?.Invoke(() => Microsoft.Maui.Controls.Application.Current?.Quit());
        _appThread.Join(TimeSpan.FromSeconds(10));
    }
}

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture> { }
