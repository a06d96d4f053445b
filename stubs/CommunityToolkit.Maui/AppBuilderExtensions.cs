// Stand-in for CommunityToolkit.Maui (not served here): the builder hook MauiProgram calls.
// The stand-in's popups and expander need no handlers of their own, so it only hands the builder back.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
